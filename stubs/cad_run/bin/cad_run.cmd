#!/bin/sh
# Stand-in for the CAD system's converter scripts cad_run.cmd and cad_run_UI.cmd (a link to it): prints what it is, its arguments, folder and cad* variables; converts nothing.
echo "cad_run stand-in (no CAD system here): nothing converted"
echo "arguments: $*"
echo "working folder: $(pwd)"
env | grep -i '^cad' | sort
echo "cad_run stand-in: done" >&2
