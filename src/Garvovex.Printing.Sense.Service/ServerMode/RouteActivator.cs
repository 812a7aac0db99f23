/*
 * Shared on/off switch for printing routes; it starts out listening because _stopped defaults to
 * false, and Listen returns the new state.
 */
namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public class RouteActivator
    {
        private bool _stopped;

        public bool IsListening => !_stopped;

        public bool Listen(bool enabled)
        {
            _stopped = !enabled;
            return !_stopped;
        }

    }
}
