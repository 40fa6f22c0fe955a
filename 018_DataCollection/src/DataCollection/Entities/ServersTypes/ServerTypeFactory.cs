/*
 * Maps a destination value to a new server object, which the caller disposes; any value not listed
 * yields null.
 */
namespace DataCollection.Entities.ServersTypes
{
    public class ServerTypeFactory
    {
        public static ServerTypeBase GetServer(DataCollection.Const.DestServer type)
        {
            switch (type)
            {
                case DataCollection.Const.DestServer.ZA:
                    return new DataCollection.ServersTypes.EvnoNiaServer();
                case DataCollection.Const.DestServer.SBA:
                    return new SBAServer();
                default:
                    return null;
            }
        }
    }
}
