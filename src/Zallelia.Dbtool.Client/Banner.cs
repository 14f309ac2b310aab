namespace Zallelia.Dbtool.Client
{
    //A banner the banner service serves: its image and size, and how often it was shown
    public class Banner
    {
        public string ImagePath;
        public int Width;
        public int Height;
        /// <summary>
        /// SetStatisticView adds one for each call.
        /// </summary>
        public int Views;
    }
}
