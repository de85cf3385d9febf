#!/bin/sh
# Stand-in: a small third-party ExternalProcess tool. It records that it started, in its own
# folder, and stays up a few seconds.
echo "started $(date +%T) in $(pwd) with $*" >> started.log
sleep 5
