/*
 * Defines a REST host that is started with an HttpSetup and later stopped.
 */
namespace Garvovex.Printing.Sense.Service
{
    public interface IRestServer
    {
        void Start(HttpSetup httpSetup);
        void Stop();
    }
}
