/*
 * Wraps a single Payload under the property payload.
 */
namespace Watchman
{
    public class PayloadContainer
    {
        public Payload payload { get; set; }
    }
}
