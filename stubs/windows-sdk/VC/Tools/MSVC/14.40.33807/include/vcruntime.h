/* Stand-in for the MSVC / Windows SDK header vcruntime.h: the launcher only checks that it exists. */
