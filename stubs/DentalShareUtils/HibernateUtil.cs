// Stand-in for the maker's utility library: the NHibernate session factory of the job store, over
// SQLite through Microsoft.Data.Sqlite. Configured from hibernate.cfg.xml next to the program.
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;

namespace DentalShareUtils
{
    public class HibernateUtil
    {
        /// <summary>
        /// Taken around every use of a session.
        /// </summary>
        public static readonly object SyncToken = new object();

        private static HibernateUtil instance;

        private readonly ISessionFactory sessionFactory;

        /// <summary>
        /// Creates the schema when the database file does not exist yet (Microsoft.Data.Sqlite has
        /// no GetSchema, so the schema is not updated).
        /// </summary>
        private HibernateUtil()
        {
            Configuration configuration = new Configuration().Configure(Path.Combine(AppContext.BaseDirectory, "hibernate.cfg.xml"));
            string connectionString = configuration.GetProperty(NHibernate.Cfg.Environment.ConnectionString);
            if (!File.Exists(new SqliteConnectionStringBuilder(connectionString).DataSource))
            {
                new SchemaExport(configuration).Create(false, true);
            }
            sessionFactory = configuration.BuildSessionFactory();
        }

        public static HibernateUtil Instance
        {
            get
            {
                lock (SyncToken)
                {
                    return instance ??= new HibernateUtil();
                }
            }
        }

        public ISession OpenSession()
        {
            return sessionFactory.OpenSession();
        }

        public void CloseSession(ISession session)
        {
            session.Dispose();
        }
    }

    /// <summary>
    /// NHibernate driver for Microsoft.Data.Sqlite, which NHibernate has none of.
    /// </summary>
    public class MicrosoftDataSqliteDriver : NHibernate.Driver.ReflectionBasedDriver
    {
        public MicrosoftDataSqliteDriver()
            : base("Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite.SqliteConnection", "Microsoft.Data.Sqlite.SqliteCommand")
        {
        }

        public override bool UseNamedPrefixInSql { get { return true; } }

        public override bool UseNamedPrefixInParameter { get { return true; } }

        public override string NamedPrefix { get { return "@"; } }

        public override bool SupportsMultipleOpenReaders { get { return false; } }
    }
}
