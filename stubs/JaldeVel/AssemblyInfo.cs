// Stand-in for JaldeVel: see README.md.
