using System;
using NorviZo.Core.Data;

namespace NorviZo.Core.Runtime
{
    /// <summary>Opens the default database for the engine and client starts.</summary>
    public sealed class HostBootstrap : IDisposable
    {
        public HostBootstrap()
        {
            Db = SqliteDb.OpenDefault();
        }

        public SqliteDb Db { get; private set; }

        public void Dispose()
        {
            Db.Dispose();
        }
    }
}
