using Xunit;

// The database tests share one MariaDB (started by 001_valtaLio/sql/start-db.sh) and its
// engine alert queue, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace welraLia.Tests
{
    internal static class testDb
    {
        public const string connectString = "Provider=MySqlClient;Server=127.0.0.1;Port=3307;Database=welralia;Uid=welralia;Pwd=welralia;";
    }
}
