#!/bin/sh
# Sample game for the example: runs until the launcher stops it.
echo "Sample game started"
while true; do sleep 1; done
