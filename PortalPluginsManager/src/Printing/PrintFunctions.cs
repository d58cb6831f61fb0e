using System.Drawing;
using Morpho.MorphoAcquisition;
using Sagem.MorphoKit;
using PortalPluginsManager.Properties;
using System.Net.Sockets;
using System.Web;


namespace PortalPluginsManager.Printing
{
    /// <summary>
    /// Works out print settings from the chosen card images. A null image means that side is not
    /// printed, and the front always takes priority over the back.
    /// </summary>
    public class PrintFunctions
    {
        /// <summary>
        /// This function actually finds the height of the image in pixels.
        /// </summary>
        /// <param name="cardFrontImage">The image of the card, front landscape or portrait.</param>
        /// <param name="cardBackImage">Image of the card, back portrait only.</param>
        /// <returns></returns>
        public static int GetImagePixelHeight(Image cardFrontImage, Image cardBackImage)
        {
            // Stays 0 when both images are null, so callers get 0 rather than an exception.
            int height = 0;
            // if cardFrontImage != null then the front of the card was selected to be printed.
            // If this is the case we need to return the image height of the cardFrontImage
            if (cardFrontImage != null)
            {
                height = cardFrontImage.Height;
            }
            else if ((cardFrontImage == null) && (cardBackImage != null))
            {
                // if cardFrontImage == null and cardBackImage != null then the front of the card
                // was not selected to be printed but the back of the card was.
                // In this case we need to return the image height of the cardBackImage
                height = cardBackImage.Height;
            }
            return height;
        }// end public static function

        /// <summary>
        /// This function actually finds the width of the image (in pixels).
        /// </summary>
        /// <param name="cardFrontImage">The image of the card, front landscape or portrait.</param>
        /// <param name="cardBackImage">Image of the card, back portrait only.</param>
        /// <returns></returns>
        public static int GetImagePixelWidth(Image cardFrontImage, Image cardBackImage)
        {
            // Stays 0 when both images are null, so callers get 0 rather than an exception.
            int width = 0;
            // if cardFrontImage != null then the front of the card was selected to be printed.
            // If this is the case we need to return the image width of the cardFrontImage
            if (cardFrontImage != null)
            {
                width = cardFrontImage.Width;
            }
            else if ((cardFrontImage == null) && (cardBackImage != null))
            {
                // if cardFrontImage == null and cardBackImage != null then the front of the card
                // was not selected to be printed but the back of the card was.
                // In this case we need to return the image width of the cardBackImage
                width = cardBackImage.Width;
            }
            return width;
        }// end public static function

        /// <summary>
        /// This function figures out the orientation that the card should be printed in.
        /// </summary>
        /// <param name="cardFrontImage">The image of the card, front landscape or portrait.</param>
        /// <param name="cardBackImage">Image of the card, back portrait only.</param>
        /// <returns></returns>
        public static string GetCardOrientation(Image cardFrontImage, Image cardBackImage)
        {
            // first set a default: We will print the card in landscape mode
            string cardOrientation = "Landscape";
            // With no images, these defaults give a 1035 x 661 size, which is wider than tall, so
            // the result is Landscape.
            int resHeight = 661;  //Landscape height res portion
            int resWidth = 1035;  //Landscape width res portion
            if (cardFrontImage != null)
            {
                resHeight = cardFrontImage.Height;
                resWidth = cardFrontImage.Width;
            }
            else if ((cardFrontImage == null) && (cardBackImage != null))
            {
                resHeight = cardBackImage.Height;
                resWidth = cardBackImage.Width;
            }
            // Now that the width and height of the card image has been found we need to
            // determine if the card is printed in landscape or portrait mode.
            // Landscape: length is longer than the height of the card. 
            // Portrait: height is longer than the length of thhe card.
            if ((resHeight > resWidth) && (resHeight != resWidth))
            {
                // orientation is Portrait
                cardOrientation = "Portrait";
            }
            else
            { // orientation is Landscape
                cardOrientation = "Landscape";
            }
            // return the orientation that will be used with the printing of the front or back of the card
            return cardOrientation;
        }//end public static function

        /// <summary>
        /// This function returns a bool on if the orientation of the card is landscape.
        /// </summary>
        /// <param name="cardFrontImage">The image of the card, front landscape or portrait.</param>
        /// <param name="cardBackImage">Image of the card, back portrait only.</param>
        /// <returns></returns>
        public static bool GetOrientationLandscape(Image cardFrontImage, Image cardBackImage)
        {
            // first set a default: We will print the card in landscape mode
            bool orientationLandscape = true;
            // Uses the same defaults and rule as GetCardOrientation. Keep the two in step, since
            // this returns true exactly when that returns "Landscape".
            int resHeight = 661;  //Landscape height res portion
            int resWidth = 1035;  //Landscape width res portion
            if (cardFrontImage != null)
            {
                resHeight = cardFrontImage.Height;
                resWidth = cardFrontImage.Width;
            }
            else if ((cardFrontImage == null) && (cardBackImage != null))
            {
                resHeight = cardBackImage.Height;
                resWidth = cardBackImage.Width;
            }
            // Now that the width and height of the card image has been found we need to
            // determine if the card is printed in landscape or portrait mode.
            // Landscape: length is longer than the height of the card. 
            // Portrait: height is longer than the length of thhe card.
            if ((resHeight > resWidth) && (resHeight != resWidth))
            {
                // orientation is Portrait
                orientationLandscape = false;
            }
            else
            { // orientation is Landscape
                orientationLandscape = true;
            }
            // return the orientation that will be used with the printing of the front or back of the card
            return orientationLandscape;
        }//end public static function

        /// <summary>
        /// This function returns a bool on if the card has a back image or not.  The card could be single sided or dual sided.
        /// </summary>
        /// <param name="cardFrontImage">The image of the card, front landscape or portrait.</param>
        /// <param name="cardBackImage">Image of the card, back portrait only.</param>
        /// <returns></returns>
        public static bool GetCardDualSidedPrint(Image cardFrontImage, Image cardBackImage)
        {
            // first set a default: the card is single sided
            bool dualSidedPrint = false;

            // The card front is up to the user to have an image or not.
            // If cardBackImage == null and cardFrontImage == null then there is nothing to print
            // and false is returned.
            if ((cardBackImage == null) && (cardFrontImage == null))
            {
                dualSidedPrint = false;
            }
            else if ((cardBackImage == null) && (cardFrontImage != null))
            {
                // card is single sided and only the front of the card needs to be printed
                dualSidedPrint = false;
            }
            else
            { // the back of the card is to be printed
                dualSidedPrint = true;
            }
            // return if the back of the card is to be printed or not
            return dualSidedPrint;
        }// end public static function

    }// end public class
}// end namespace
