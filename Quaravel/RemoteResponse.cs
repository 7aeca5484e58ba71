using System.Collections.Generic;
using Quaravel.JSON;

namespace Quaravel
{
    /// <summary>
    /// The outcome of one remote call: its status and what the reply carried, JSON text (parsed
    /// into Payload) or an image.
    /// </summary>
    public class RemoteResponse
    {
        public enum Status
        {
            Success,
            Failed
        }

        private Status _status;
        private JValue _payload;
        private TextureContainer _textureContainer;

        public RemoteResponse(Status pStatus) : this(pStatus, (string)null, null) { }

        public RemoteResponse(Status pStatus, Dictionary<string, string> pHeaders) : this(pStatus, (string)null, pHeaders) { }

        public RemoteResponse(Status pStatus, string pPayload) : this(pStatus, pPayload, null) { }

        /// <summary>
        /// Text that is not JSON leaves Payload null, so IsJson tells the two apart.
        /// </summary>
        public RemoteResponse(Status pStatus, string pPayload, Dictionary<string, string> pHeaders)
        {
            _status = pStatus;
            _payload = JValue.Parse(pPayload);
        }

        public RemoteResponse(Status pStatus, TextureContainer pTextureContainer, Dictionary<string, string> pHeaders)
        {
            _status = pStatus;
            _textureContainer = pTextureContainer;
        }

        public bool IsSuccessful { get { return _status == Status.Success; } }

        public bool IsJson { get { return _payload != null; } }

        public bool IsTexture { get { return _textureContainer != null; } }

        public JValue Payload { get { return _payload; } }

        public TextureContainer TextureContainer { get { return _textureContainer; } }
    }
}
