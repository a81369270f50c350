/*
 * Exposes a shared static reader-state array and a method returning an empty string.
 */
namespace NorriZo
{
   class MiniCSP
    {     

    public static SCARD_READERSTATE[] LastRdrState;

        public static string MiteTiaSerial()
        {
            return "";
        }
    }


}
