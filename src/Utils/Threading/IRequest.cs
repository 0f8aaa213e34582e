/*
 * One unit of work, run once on a worker thread of ThreadedRequestDispatcher.
 */
namespace Adobe.WelteTia.Utils.Threading
{
    public interface IRequest
    {
        void ProcessRequest();
    }
}
