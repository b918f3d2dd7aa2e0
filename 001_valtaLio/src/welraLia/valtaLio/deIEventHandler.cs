/*
 * Declares a single-method contract whose implementers receive a deEventContext in execute.
 */
namespace welraLia.valtaLio
{
    public interface deIEventHandler
    {
        void execute(deEventContext oContext);
    }
}
