#!/usr/bin/env bash
# Starts everything the API needs on this machine, then the API on http://127.0.0.1:5080:
# the SQL Server stand-in on 127.0.0.1:14330 (fresh data in /tmp/gartatra-sql, loaded from
# src/Database) and the SMTP server on localhost:2525 (STARTTLS; mail lands in /tmp/gartatra-mail.mbox).
set -euo pipefail
cd "$(dirname "$0")"
cert=$(bash .ci/smtp-cert)
rm -rf /tmp/gartatra-sql
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet run --project stubs/SqlServer -- 14330 /tmp/gartatra-sql src/Database/*.sql &
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 --tlscert "$cert/cert.pem" --tlskey "$cert/key.pem" \
    -c aiosmtpd.handlers.Mailbox /tmp/gartatra-mail.mbox &
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 1; done
dotnet run --project src --urls http://127.0.0.1:5080
