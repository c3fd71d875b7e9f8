#!/usr/bin/env bash
# Starts Azurite (tables, blobs, queues) on the hosts that setup.sh made, the SMTP sink and the sign-in authority
# stand-in (ADAL), unless they already answer.
cd "$(dirname "$0")/.."
if ! (exec 3<>/dev/tcp/127.0.0.4/443) 2>/dev/null; then
  nohup azurite --silent --location run/azurite/data --blobHost 127.0.0.2 --blobPort 443 --queueHost 127.0.0.3 --queuePort 443 \
    --tableHost 127.0.0.4 --tablePort 443 --cert /var/lib/econtracts365/cert/cert.pem --key /var/lib/econtracts365/cert/key.pem --skipApiVersionCheck --loose \
    > run/azurite.log 2>&1 &
  for i in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.4/443) 2>/dev/null && break; sleep 1; done
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
  NODE_PATH="$(npm root -g)" nohup node scripts/mailsink.js > run/mailsink.log 2>&1 &
  for i in $(seq 1 10); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 1; done
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null; then
  nohup node scripts/authority.js > run/authority.log 2>&1 &
  for i in $(seq 1 10); do (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null && break; sleep 1; done
fi
