/*
 * Declares the data-contract shapes that a DataContract JSON serializer maps to and from OneDrive
 * service JSON and an upload server's messages. ResponseFolder describes one drive item and nests
 * ParentRef, FolderItem and FileItem, which in turn nests Hashes. FolderRequest and SearchRequest
 * wrap lists of ResponseFolder together with a link to the next page. UploadSession, Query and
 * Responsedata carry the upload exchange. Only members marked DataMember take part in
 * serialization, so loaded and whole_p live solely in memory.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OneDrive
{
    [DataContract]
    public class ParentRef
    {
        [DataMember]
        public string driveId;
        [DataMember]
        public string id;
        [DataMember]
        public string path;
        [DataMember]
        public string teamSite;
    }
    [DataContract]
    public class Hashes
    {
        [DataMember]
        public string sha1Hash;
        [DataMember]
        public string crc32Hash;
    }
    [DataContract]
    public class FileItem
    {
        [DataMember]
        public Hashes hashes;
        [DataMember]
        public string mimeType;
    }
    [DataContract]
    public class FolderItem
    {
        [DataMember]
        public long? childCount;
    }
    [DataContract]
    public class ResponseFolder
    {
        /// <summary>
        /// Has no DataMember attribute, so it is never read from or written to JSON.
        /// </summary>
        public bool loaded;
        [DataMember]
        public string createdDateTime;
        [DataMember]
        public string cTag;
        [DataMember]
        public string eTag;
        [DataMember]
        public string id;

        [DataMember]
        public string lastModifiedDateTime;

        [DataMember]
        public string name;

        [DataMember]
        public ParentRef parentReference;
        /// <summary>
        /// Nullable, so an item whose JSON omits size keeps null instead of 0.
        /// </summary>
        [DataMember]
        public long? size;
        [DataMember]
        public FolderItem folder;
        [DataMember]
        public FileItem file;
        /// <summary>
        /// Length of an MPEG-TS recording in seconds; 0 when the item has none.
        /// </summary>
        [DataMember]
        public double duration;
    }

    [DataContract]
    public class FolderRequest
    {
        [DataMember]
        public string id;
        [DataMember]
        public ParentRef parentReference;
        [DataMember]
        public List<ResponseFolder> value;
        [DataMember(Name = "@odata.nextLink")]
        public string nextLink;
    }


    [DataContract]
    public class SearchRequest
    {
		[DataMember(Name = "@search.approximateCount")]
		public long? count;
        [DataMember]
        public List<ResponseFolder> value;
        [DataMember(Name = "@odata.nextLink")]
        public string nextLink;
    }




    [DataContract]
    public class UploadSession
    {
        [DataMember]
        public string uploadUrl;
        [DataMember]
        public string expirationDateTime;
        [DataMember]
        public List<string> nextExpectedRanges;
        /// <summary>
        /// Not sent by the service: the number of bytesMaxCount pieces of the file.
        /// </summary>
        public long whole_p;
    }

    /// <summary>
    /// Sent as JSON in the uparam1 header to the upload server.
    /// </summary>
    [DataContract]
    public class Query
    {
        [DataMember]
        public string data;
    }

    /// <summary>
    /// The upload server's answer to a POST.
    /// </summary>
    [DataContract]
    public class Responsedata
    {
        [DataMember]
        public string scheduleId;
    }




}
