/*
 * Turns a string into a QR code bitmap with QRCoder at error correction level Q, with an optional
 * logo drawn over it. It returns null when generation fails.
 */
using System;
using System.Drawing;
using System.Web;

namespace MiroFensario
{
    class qr
    {

        public qr() : base()
        {
        }
        /// <summary>
        /// PixelPerModule sets the pixel size of each module, so the default draws every module as
        /// a 20×20 square.
        /// </summary>
        public static System.Drawing.Bitmap GeneratePicture(string Data, Bitmap logo = null, int PixelPerModule = 20 )
        {
            Bitmap bmp = null;
            try
            {
                QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator();
                // QRCodeGenerator.ECCLevel Q
                QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(Data, QRCoder.QRCodeGenerator.ECCLevel.Q);
                QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData);
                if (logo == null)
                {
                    bmp = qrCode.GetGraphic(PixelPerModule); ;
                }
                else
                {
                    // The logo overload draws black modules on white with the logo placed over the
                    // code.
                    bmp = qrCode.GetGraphic(PixelPerModule, Color.Black, Color.White, logo);
                }
            }
            catch (Exception ex)
            {
            }

            // This is still null if the generator threw.
            return bmp;
        }
    }
}
