/*
 * Pairs a feed ID with a keyword. ToString yields the keyword, which list controls display.
 */
namespace GarbeBex.FeedWizard 
{
    public class KeywordRelatedFeedInfo
    {
        public int FeedID;
        public string UrlKeyword;

        public override string ToString()
        {
            return UrlKeyword;
        }
    }
}
