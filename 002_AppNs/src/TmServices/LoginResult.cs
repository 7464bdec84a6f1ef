/*
 * Login outcomes, grouped in numeric ranges: 0 is success, 1 is missing input, 10–12 are
 * connection and user info, 20–23 are SQL, and 100 is an exception.
 */
namespace AppNs.TmServices
{
    enum LoginResult
    {
        Ok = 0,
        MissingMainServerInput = 1,
        TmsConnectFailed = 10,
        RbsConnectFailed = 11,
        NoUserInfo = 12,
        NoSqlRedirector = 20,
        NoSqlConnection = 21,
        NoSqlMigrations = 22,
        OutOfDateSqlMigrations = 23,
        Exception = 100
    }
}
