/* Stand-in for the MSVC / Windows SDK header windows.h: the launcher only checks that it exists. */
