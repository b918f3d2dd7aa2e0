/// <summary>
/// Lists the database dialects a connection string can select.
/// </summary>
public enum connectionType
{
    SQL = 0,
    ORACLE = 1,
    MSACCESS = 2,
    MySQL = 3
}
