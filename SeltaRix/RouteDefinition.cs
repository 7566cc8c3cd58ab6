/*
 * Pairs a route string with the handler instance that serves it.
 */
using SeltaRix.Extensions;

namespace SeltaRix
{
    public class RouteDefinition
    {
        public string Route { get; set; }
        public ISeltaRixHandler HandlerInstance { get; set; }
    }
}
