// Stand-in for FullSerializer: see README.md.
