/*
 * Holds one answer's index, a thumbnail reference, thumbnail bytes and full image bytes.
 */
namespace SchoolSlider.DataModel
{
    public class InterAnswer
    {
        public int idx { get; set; }

        public string thumb { get; set; }
        public byte[] thumbBin { get; set; }

        public byte[] fullImgBin { get; set; }

    }
}
