using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Turns a link that the tree holds as an FTM id into the sync file's form: an FTM id of 0
    /// means no link and becomes NULL; any other id stays.
    /// </summary>
    public abstract class SyncIdFromFtmId : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] is DBNull || Convert.ToInt64(args[0]) == 0 ? DBNull.Value : args[0];
        }
    }

    [SQLiteFunction(Name = "SyncCitationOwnderIdFromFtmId", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class SyncCitationOwnderIdFromFtmId : SyncIdFromFtmId
    {
    }

    [SQLiteFunction(Name = "SyncRelationshipPersonIdFromFtmId", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class SyncRelationshipPersonIdFromFtmId : SyncIdFromFtmId
    {
    }

    [SQLiteFunction(Name = "SyncRelationshipOwnerIdFromFtmId", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class SyncRelationshipOwnerIdFromFtmId : SyncIdFromFtmId
    {
    }

    [SQLiteFunction(Name = "SyncFactOwnerIdFromFtmId", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class SyncFactOwnerIdFromFtmId : SyncIdFromFtmId
    {
    }
}
