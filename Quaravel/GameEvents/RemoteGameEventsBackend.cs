/*
 * Sends group and private game events to the backend. Each public method builds a JSON object with
 * the event type, the name, the target ids and optional properties. SendEvent then checks the
 * payload's size before posting it to the game event path with an authenticated submit. The result
 * is true only when the remote response reports success. An oversized payload completes as false
 * at once, without any request being made.
 */
using Quaravel.JSON;
using System.Collections.Generic;
using System;

using UnityEngine;

namespace Quaravel.GameEvents
{
    class RemoteGameEventsBackend : IGameEventsBackend
    {
        private const string GroupEvent = "groupEvent";
        private const string GroupEventTargetKey = "targetGroupIds";
        
        private const string PrivateEvent = "privateEvent";
        private const string PrivateEventTargetKey = "targetSubIds";

        private HostConfiguration _hostConfig;
        private IRemote _remote;

        internal IRemote Remote
        {
            set
            {
                _remote = value;
            }
        }

        public RemoteGameEventsBackend(IRemote pRemote, HostConfiguration pHostConfig)
        {
            _remote = pRemote;
            _hostConfig = pHostConfig;
        }

		public Async<bool> SendGroupEvent(string pName, List<long> pTargetGroupIds, JValue pProperties = null)
		{
			JValue gameEvent = CreateEventPayload(GroupEvent, pName, pTargetGroupIds, pProperties);
			return SendEvent(gameEvent);
		}

		public Async<bool> SendPrivateEvent(string pName, List<long> pTargetUserIds, JValue pProperties = null)
		{
			JValue gameEvent = CreateEventPayload(PrivateEvent, pName, pTargetUserIds, pProperties);
			return SendEvent(gameEvent);
		}

		private Async<bool> SendEvent(JValue pPayload)
        {
            if (!CheckPayloadByteSizeLimit(pPayload))
            {
                 UnityEngine.Debug.LogWarning("Game Event payload is too big and will not be sent");
                 return Async<bool>.MakePrecompleted(false);
            }

            string path = _hostConfig.PathConfiguration.GameEventPath;

			return _remote.SubmitAuthenticated(path, pPayload).Then((RemoteResponse response) => 
			           { 
			                if (!response.IsSuccessful) return false;
			                return true; 
			           }
			      );
        }

		private JValue CreateEventPayload(string pEventType, string pName, List<long> pTargetUserOrGroupIds, JValue pProperties) 
        {
			// Private events list their targets under the subscriber id key, and any other event
			// type uses the group id key. For example, a private event named "boss_killed" for id
			// 42 yields type "privateEvent", name "boss_killed" and targetSubIds [42].
			string multiFormatKey = (pEventType == PrivateEvent) ? PrivateEventTargetKey : GroupEventTargetKey;

			Dictionary<string, JValue> values = new Dictionary<string, JValue>
			{
				{ "type", new JValue(pEventType) },
				{ "name", new JValue(pName) },
				{ multiFormatKey, new JValue(pTargetUserOrGroupIds) }
            };
            
            if (pProperties != null)
                values.Add("properties", pProperties);
        
            return new JValue(values);
        }

        private bool CheckPayloadByteSizeLimit(JValue pPayload)
        {
            string s = pPayload.Format(JValue.FormatMode.Verbose);
            // Size is estimated as the verbose text length times two bytes per char. The
            // 256000-byte limit therefore allows at most 128000 characters.
            int payloadByteSizeInBytes = s.Length * sizeof(Char);
            
            if (payloadByteSizeInBytes > 256000) 
                return false;

            return true;
        }
    }
}
