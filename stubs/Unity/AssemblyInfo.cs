// Stand-in for Unity: see README.md.
