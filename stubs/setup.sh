#!/usr/bin/env bash
# Stand-in host for SQLBenchmark here: no Microsoft ODBC driver can be had on these machines, so
# Debian's FreeTDS ODBC driver is registered under the name the program asks for,
# "ODBC Driver 18 for SQL Server". Idempotent; needs root for apt-get and /etc/odbcinst.ini.
set -e
if ! dpkg -s unixodbc tdsodbc >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq unixodbc tdsodbc >/dev/null
fi
if ! odbcinst -q -d -n "ODBC Driver 18 for SQL Server" >/dev/null 2>&1; then
  printf '[ODBC Driver 18 for SQL Server]\nDescription=FreeTDS standing in for the Microsoft driver\nDriver=libtdsodbc.so\nUsageCount=1\n' > /tmp/sqlbenchmark-odbcinst.ini
  odbcinst -i -d -f /tmp/sqlbenchmark-odbcinst.ini >/dev/null
  rm -f /tmp/sqlbenchmark-odbcinst.ini
fi
