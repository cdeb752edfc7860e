/*
 * Holds one post's data in public fields: text, feed name, publication date, author, categories,
 * sender, conversation, link, ids, flags, attachments and custom fields. The class has no
 * behaviour beyond its constructor.
 */
using System;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace GarbeBex
{
    public class PostItemInfo
    {
        public string Title;
        public string Description;
        public string FeedName;
        public DateTime PubDate;
        public string Author;
        public string Categories;
        public string FromAddr;
        public string Conversation;
        public int    ExtMessageId;
        public string Link;
        public string Id;
        public bool   CreatePost;
        public bool IsRead;
        public string EntryID;
        public PostItemAttachment[] Attachments;
        public PostItemCustomField[] CustomFields;

        /// <summary>
        /// The constructor copies each argument into its field with no checks. The arrays are
        /// assigned by reference, so the caller and the instance share them. The argument order
        /// differs from the field order: id comes before createPost and isRead, and extensionMsgId
        /// fills ExtMessageId. EntryID has no parameter and keeps its default null.
        /// </summary>
        public PostItemInfo(string title,
                            string description, 
                            string feedName, 
                            DateTime pubDate, 
                            string author,
                            string categories,
                            string fromAddr,
                            string conversation,
                            int extensionMsgId,
                            string link,
                            string id,                            
                            bool createPost,
                            bool isRead,
                            PostItemAttachment[] attachments,
                            PostItemCustomField[] customFields)
        {
            Title = title;
            Description = description;
            FeedName = feedName;
            PubDate = pubDate;
            Author = author;
            Categories = categories;
            FromAddr = fromAddr;
            Conversation = conversation;
            ExtMessageId = extensionMsgId;
            Link = link;
            CreatePost = createPost;
            Attachments = attachments;
            CustomFields = customFields;
            Id = id;
            IsRead = isRead;
        }
    }
}
