/*
 * Returns a fixed greeting string, without input or state.
 */
namespace Cs_Erweiterungen
{
    public class Hello_World
    {
        public string hello()
        {
            return "hello world C#";
        }
    }
}
