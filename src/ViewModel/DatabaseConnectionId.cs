/*
 * Identifies a database connection by ContextId and InstanceName; two instances are equal when
 * both strings match.
 */
namespace Zallatra.Visio.ViewModel
{
    public class DatabaseConnectionId
    {
        public string ContextId { get; set; }

        public string InstanceName { get; set; }

        public override bool Equals(object obj)
        {
            var connection = obj as DatabaseConnectionId;
            if (connection == null) return false;
            return ContextId.Equals(connection.ContextId) && InstanceName.Equals(connection.InstanceName);
        }

        public override int GetHashCode()
        {
            // Hashes only ContextId, which equal instances always share, so hashing stays
            // consistent with Equals.
            return ContextId.GetHashCode();
        }
    }
}
