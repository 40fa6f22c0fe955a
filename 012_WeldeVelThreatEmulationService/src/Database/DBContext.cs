using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace WeldeVel.ThreatEmulation.Service.Database
{
    /// <summary>
    /// The service's local database (SQL Server Compact) as LINQ to SQL tables.
    /// </summary>
    [Database]
    internal class DBContext : DataContext
    {
        public Table<HashEntry> HashEntries;
        public Table<PathEntry> PathEntries;
        public Table<InfectionEntry> InfectionEntries;
        public Table<FileUploads> FileUploads;
        public Table<UploadCounters> UploadCounters;
        public Table<ExtCounter> ExtCounters;

        public DBContext(IDbConnection connection) : base(connection)
        {
        }
    }
}
