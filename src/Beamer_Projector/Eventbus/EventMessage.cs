/*
 * Wraps a text payload as a TinyMessenger message carrying its sender.
 */
namespace ProjectorModule
{
    public class EventMessage : TinyMessenger.GenericTinyMessage<string>
    {
        public EventMessage(object sender, string content) : base(sender, content)
        {
        }
    }
}
