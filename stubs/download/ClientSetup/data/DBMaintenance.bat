sqlcmd -S "%Instance%" -E -Q "DBCC CHECKDB" > result.txt
