// Stand-in for the lightmap compositor (GIManager): see README.md.
