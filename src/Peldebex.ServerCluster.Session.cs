/*
 * Reads session ids from the Session table over an open Access connection. Callers can look up the
 * one session with a given id or every session that belongs to a user.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Session
{
    public class Session
    {
        public Guid SessionId { get; set; }
    }

    public static class SessionOps
    {
        public static Session ReadFromSessionId(Access dbAccess, Guid sessionId)
        {
            // Gives null when no row matches. FirstOrDefault stops the iterator after the first
            // row, which disposes the reader and the command.
            return Read(dbAccess, "SessionId", sessionId).FirstOrDefault();
        }

        public static IEnumerable<Session> ReadFromUserId(Access dbAccess, Guid userId)
        {
            // The query runs lazily, only when the result is enumerated, so dbAccess must still be
            // open at that point.
            return Read(dbAccess, "UserId", userId);
        }

        private static IEnumerable<Session> Read(Access dbAccess, string column, Guid id)
        {
            // The column name is concatenated into the SQL text; the only values passed are the
            // fixed names from the two methods above.
            using (SqliteCommand command = new SqliteCommand("SELECT SessionId FROM Session WHERE " + column + " = @Id", dbAccess.Connection))
            {
                // Ids are stored and compared as text, so they must be written in Guid.ToString
                // form. A stored value that is not a Guid makes Guid.Parse throw.
                command.Parameters.AddWithValue("@Id", id.ToString());
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) yield return new Session { SessionId = Guid.Parse(reader.GetString(0)) };
                }
            }
        }
    }
}
