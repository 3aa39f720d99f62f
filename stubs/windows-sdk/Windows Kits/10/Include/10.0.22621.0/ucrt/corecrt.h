/* Stand-in for the MSVC / Windows SDK header corecrt.h: the launcher only checks that it exists. */
