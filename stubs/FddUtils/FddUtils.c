/* Stand-in for the partner's FddUtils.dll (native, not the real one): CreateUser reads the partner
 * key file (lines "username=..." and "password=...") and creates that database user in the
 * practice database's stand-in (PostgreSQL, stubs/PelneroDB), reporting each step through the
 * status callback. The connection comes from FDDUTILS_CONNINFO (libpq form), else the stand-in's
 * defaults. A Windows path's backslashes are read as slashes. Returns 0 when the user exists
 * afterwards. */
#include <libpq-fe.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*WriteStatus)(const char *line);

static void report(WriteStatus status, const char *format, const char *value)
{
    char line[512];
    snprintf(line, sizeof(line), format, value);
    if (status) status(line);
}

static void read_value(const char *line, const char *key, char *value, size_t size)
{
    size_t length = strlen(key);
    if (strncmp(line, key, length) == 0 && line[length] == '=')
    {
        snprintf(value, size, "%s", line + length + 1);
        value[strcspn(value, "\r\n")] = '\0';
    }
}

int CreateUser(const char *keyFile, WriteStatus status)
{
    char line[512], user[128] = "", password[128] = "", path[1024];
    snprintf(path, sizeof(path), "%s", keyFile ? keyFile : "");
    for (char *c = path; *c; c++) if (*c == '\\') *c = '/';
    FILE *key = path[0] ? fopen(path, "r") : NULL;
    if (key == NULL)
    {
        report(status, "Partner key file not found: %s", keyFile ? keyFile : "");
        return 1;
    }
    while (fgets(line, sizeof(line), key))
    {
        read_value(line, "username", user, sizeof(user));
        read_value(line, "password", password, sizeof(password));
    }
    fclose(key);
    if (user[0] == '\0' || password[0] == '\0')
    {
        report(status, "Partner key file is not valid: %s", keyFile);
        return 2;
    }

    const char *conninfo = getenv("FDDUTILS_CONNINFO");
    PGconn *conn = PQconnectdb(conninfo ? conninfo : "host=127.0.0.1 port=6597 dbname=PelneroSQL user=ddpuser password=YOUR_DB_PASSWORD");
    if (PQstatus(conn) != CONNECTION_OK)
    {
        report(status, "Database connection failed: %s", PQerrorMessage(conn));
        PQfinish(conn);
        return 3;
    }
    report(status, "Creating user %s", user);
    const char *values[1] = { user };
    PGresult *found = PQexecParams(conn, "SELECT 1 FROM pg_roles WHERE rolname = $1", 1, NULL, values, NULL, NULL, 0);
    int exists = PQresultStatus(found) == PGRES_TUPLES_OK && PQntuples(found) > 0;
    PQclear(found);
    int result = 0;
    if (exists)
    {
        report(status, "User %s already exists", user);
    }
    else
    {
        char *name = PQescapeIdentifier(conn, user, strlen(user));
        char *secret = PQescapeLiteral(conn, password, strlen(password));
        char sql[1024];
        snprintf(sql, sizeof(sql), "CREATE ROLE %s LOGIN PASSWORD %s", name, secret);
        PGresult *created = PQexec(conn, sql);
        if (PQresultStatus(created) == PGRES_COMMAND_OK)
        {
            report(status, "User %s created", user);
        }
        else
        {
            report(status, "Creating the user failed: %s", PQerrorMessage(conn));
            result = 4;
        }
        PQclear(created);
        PQfreemem(name);
        PQfreemem(secret);
    }
    PQfinish(conn);
    return result;
}
