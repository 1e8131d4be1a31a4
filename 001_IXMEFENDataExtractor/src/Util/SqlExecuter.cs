/*
 * Opens a BCRepository for the given repository name on construction and exposes it read-only.
 */
using BlueCieloECM.InnoCielo.Meridian.Server;

namespace IXMEFEN.DataExtractor.Util
{
    internal class SqlExecuter
    {
        public BCRepository Repository { get; }

        public SqlExecuter(string repositoryName)
        {
            Repository = new BCRepository(repositoryName);
        }
    }
}
