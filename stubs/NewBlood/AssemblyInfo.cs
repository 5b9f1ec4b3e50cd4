// Stand-in for NewBlood: see README.md.
