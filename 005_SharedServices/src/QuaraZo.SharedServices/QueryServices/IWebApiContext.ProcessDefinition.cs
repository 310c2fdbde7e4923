/*
 * Adds the signal and custom error event repositories to the Web API context.
 */
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial interface IWebApiContext
    {
        ISignalRepository SignalRepository { get; }
        ICustomErrorEventRepository CustomErrorEventRepository { get; }
    }
}
