/*
 * Lists the commands a caller can issue; None is the zero default.
 */
namespace belviza.Bradetro.Scripts.Utils
{
    public enum Command
    {
        None,
        Reset,
        Step,
        Quit
    }
}
