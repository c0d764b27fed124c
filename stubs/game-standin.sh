#!/bin/sh
# STAND-IN for the game exe (Element/CrossFire.exe) in tests; it is no game. It lists the files in its working
# folder into seen.txt and exits with the code given as its first argument (0 when none).
ls > seen.txt
exit "${1:-0}"
