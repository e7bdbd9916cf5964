#!/bin/sh
# Stand-in for the MU Online client (main.exe): make_patch.py copies it into the patch as main.exe.
# Prints its arguments and the config.ini it finds (also to client.log), stays open until killed,
# or until a number is written to the file exit-code beside it: then it exits with that code.
rm -f exit-code
{ echo "mu client started: $*"; cat config.ini 2>/dev/null; } | tee -a client.log
while [ ! -s exit-code ]; do sleep 1; done
code=$(cat exit-code)
rm -f exit-code
echo "mu client exits with $code" | tee -a client.log
exit "$code"
