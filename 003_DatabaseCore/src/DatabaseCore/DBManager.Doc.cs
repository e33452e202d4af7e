using System.Data.SQLite;
using System.Linq;
using System.Linq.Expressions;

namespace DatabaseCore
{
    /// <summary>
    /// Database Manager 
    ///
    /// To generate a model from a table..
    ///      SELECT sql FROM sqlite_master WHERE name = 'tableName';
    /// </summary>
    public partial class DBManager
    {
    }
}
