#region usings

using System.Collections;
using System.Collections.Generic;
using System.Data;

using SyvonixCommon;
using SyvonixDAL;

#endregion

namespace SyvonixSurvey
{
    /// <summary>
    /// Gives the groups their surveys.
    /// </summary>
    public static class SurveySettingsFactory
    {
        /// <summary>
        /// Gives the group the survey: its application-level row in AV_GroupSurveyPackages.
        /// </summary>
        public static bool AddSurvey(int surveyId, int groupId)
        {
            return QueryFactory.GetQuery().Execute("INSERT INTO AV_GroupSurveyPackages (GroupId, SurveyId, UserId) VALUES (@p0, @p1, 0)", groupId, surveyId);
        }
    }

    #region CCA servers

    /// <summary>
    /// A server that holds survey data (AV_CCAServers).
    /// </summary>
    public interface ICCAServer
    {
        int Id { get; }
        string Name { get; set; }
        string SurveysConnectionString { get; set; }
        bool Save();
    }

    /// <summary>
    /// The CCA servers.
    /// </summary>
    public interface ICCAServerCollection : IEnumerable
    {
    }

    /// <summary>
    /// Reads and creates the CCA servers.
    /// </summary>
    public static class CCAServerFactory
    {
        private const string TableName = "AV_CCAServers";

        private class CCAServer : ICCAServer
        {
            private readonly DbObjectComposite _mDbObject;

            public CCAServer(DbObjectComposite dbObject)
            {
                _mDbObject = dbObject;
            }

            public int Id
            {
                get { return _mDbObject.Id; }
            }

            public string Name
            {
                get { return _mDbObject.Name; }
                set { _mDbObject.Name = value; }
            }

            public string SurveysConnectionString
            {
                get { return System.Convert.ToString(_mDbObject["SurveysConnectionString"].Value); }
                set { _mDbObject["SurveysConnectionString"].Value = value; }
            }

            public bool Save()
            {
                return _mDbObject.Save();
            }
        }

        private class CCAServerCollection : List<ICCAServer>, ICCAServerCollection
        {
        }

        /// <summary>
        /// Every CCA server.
        /// </summary>
        public static ICCAServerCollection GetCollection()
        {
            CCAServerCollection servers = new CCAServerCollection();
            Query query = QueryFactory.GetQuery();
            DataTable schema = query.GetSchemaTable(TableName);
            IDataReader reader = schema == null ? null : query.GetReader("SELECT * FROM " + TableName);
            if (reader == null)
            {
                return servers;
            }
            while (reader.Read())
            {
                servers.Add(new CCAServer(new DbObjectComposite(TableName, "CCAServerId", "ServerName", schema, reader)));
            }
            reader.Close();
            return servers;
        }

        /// <summary>
        /// A new CCA server, saved by its Save.
        /// </summary>
        public static ICCAServer GetCCAServer()
        {
            return new CCAServer(new DbObjectComposite(TableName, "CCAServerId", "ServerName"));
        }
    }

    #endregion

    #region Servers

    /// <summary>
    /// A server of the application (AV_Servers).
    /// </summary>
    public interface IServer
    {
        int Id { get; }
    }

    /// <summary>
    /// Finds the servers of the application.
    /// </summary>
    public static class ServerFactory
    {
        private class Server : IServer
        {
            public int Id { get; set; }
        }

        /// <summary>
        /// The AV_Servers row of this machine, or null.
        /// </summary>
        public static IServer GetCurrentServer()
        {
            IDataReader reader = QueryFactory.GetQuery().GetReader("SELECT ServerId FROM AV_Servers WHERE ServerName=@p0", MachineInfo.GetName());
            if (reader == null)
            {
                return null;
            }
            Server server = reader.Read() ? new Server { Id = Converter.ToInt(reader["ServerId"]) } : null;
            reader.Close();
            return server;
        }
    }

    #endregion
}
