# Stand-in for Trike's hosted-video helper script. Trike only checks that this file exists beside
# Trike.exe and passes its path to runtime\python.exe, which is the stand-in program built from
# stubs/VideoHelper; the work is done there.
