// Stand-in for AlpacaIT.DynamicLighting: see README.md.
