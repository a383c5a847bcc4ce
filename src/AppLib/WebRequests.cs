using PxtDroidCore;

namespace AppLib
{
    /// <summary>Asks for the private and public event-list URLs of a registered user.</summary>
    public class GetUpdatesUrl : WebApiRequest<GetUpdatesUrl.Input, GetUpdatesUrl.Output>
    {
        public class Input { public string mobileNo; public string key; }
        public class Output { public string url; public string publicurl; }

        public GetUpdatesUrl(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, appInternalVersion, instCode, "getupdatesurl") { }
    }

    /// <summary>Asks for a base index token (a yyyyMMddHHmm stamp) to start the event lists from.</summary>
    public class GetBaseIndex : WebApiRequest<object, GetBaseIndex.Output>
    {
        public class Output { public string bi; }

        public GetBaseIndex(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, appInternalVersion, instCode, "getbaseindex") { }
    }

    /// <summary>Uploads a file's bytes (base64) and gets the stored resource's name.</summary>
    public class CreateMsgResource : WebApiRequest<CreateMsgResource.Input, CreateMsgResource.Output>
    {
        public class Input { public string b64Data; }
        public class Output { public string postresname; }

        public CreateMsgResource(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, appInternalVersion, instCode, "createmsgresource") { }
    }

    /// <summary>Opens a public message send and gets its session key.</summary>
    public class InitPublicMsg : WebApiRequest<object, InitPublicMsg.Output>
    {
        public class Output { public string sessionkey; }

        public InitPublicMsg(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, appInternalVersion, instCode, "initpublicmsg") { }
    }

    /// <summary>Sends a public message: text, or a resource stored by CreateMsgResource.</summary>
    public class SendPublicMsg : WebApiRequest<SendPublicMsg.Input, object>
    {
        public class Input
        {
            public string msgHeader;
            public string msgType;
            public string msgResId;
            public string msgResName;
            public string msgResSize;
            public string msgTextB64;
        }

        public SendPublicMsg(string apiUrl, int appInternalVersion, string instCode)
            : base(apiUrl, appInternalVersion, instCode, "sendpublicmsg") { }
    }
}
