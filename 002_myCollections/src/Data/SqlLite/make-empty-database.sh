#!/bin/sh
# Rebuilds EmptyDatabase.db (the embedded empty collection) from EmptyDatabase.sql.
cd "$(dirname "$0")" && rm -f EmptyDatabase.db && python3 -c "import sqlite3; c = sqlite3.connect('EmptyDatabase.db'); c.executescript(open('EmptyDatabase.sql').read()); c.close()"
