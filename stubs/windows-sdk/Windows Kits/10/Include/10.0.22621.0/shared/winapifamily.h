/* Stand-in for the MSVC / Windows SDK header winapifamily.h: the launcher only checks that it exists. */
