#!/usr/bin/env bash
# Stand-in for Amazon S3: starts moto's S3 server on a free loopback port, creates the bucket
# "analytics", runs the command it is given with AWS_ENDPOINT_URL_S3 pointing at the server
# (the AWS SDK reads it), and stops the server afterwards.
# Usage: bash stubs/s3.sh <command> [args...]
nPort=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
moto_server -H 127.0.0.1 -p "$nPort" >/dev/null 2>&1 &
nServer=$!
trap 'kill $nServer' EXIT
export AWS_ENDPOINT_URL_S3="http://127.0.0.1:$nPort" AWS_ACCESS_KEY_ID=test AWS_SECRET_ACCESS_KEY=test
until curl -sf -X PUT "$AWS_ENDPOINT_URL_S3/analytics" >/dev/null; do sleep 0.2; done
"$@"
