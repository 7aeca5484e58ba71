using System.Collections.Generic;
using System;

using Quaravel.JSON;

namespace Quaravel.GameEvents
{
    /// <summary>
    /// Public entry for game events: checks authorization and input, converts ids to longs, and
    /// maps the backend result to a GameEventResponse.
    /// </summary>
    public class GameEventsManager
    {
        /// <summary>
        /// Names longer than 32 characters are rejected with InvalidName before any request is
        /// made.
        /// </summary>
        private const int _maxEventNameLength = 32;

        private IGameEventsBackend _gameEventsBackend;
        private Connect _connect;

        internal GameEventsManager(IGameEventsBackend pGameEventsBackend, Connect pConnect)
        {
            _gameEventsBackend = pGameEventsBackend;
            _connect = pConnect;
        }        

        /// <summary>
        /// This method sends a Game Event notification to the specified group            
        /// </summary>
        /// <returns>
        /// Asynchronous result of the request - if successful GameEventResponse.Success otherwise a GameEventResponse error value
        /// </returns>
        /// <param name="pName">Unique name of the game event</param>
        /// <param name="pGroupIds"> List of groupIds to send the game event to</param>
        public Async<GameEventResponse> SendGroupEvent(string pName, List<string> pGroupIds)
        {   
            // The cast selects the string overload, since a bare null would be ambiguous between
            // the string and JValue overloads.
            return SendGroupEvent(pName, pGroupIds, (string)null);
        }

        /// <summary>
        /// This method sends a Game Event notification to the specified group and with the supplied properties as a JSON string.
        /// Properties are optional and used for further analytics as part of the DevZone game "Game Event" reporting
        /// </summary>
        /// <returns>
        /// Asynchronous result of the request - if successful GameEventResponse.Success otherwise a GameEventResponse error value
        /// </returns>
        /// <param name="pName">Unique name of the event.</param>
        /// <param name="pGroupIds"> List of groupIds to send the game event to</param>
        /// <param name="pPropertiesJSON"> A client supplied JSON string which is used for analytics (note: escaped Json strings are for protocol transmission not for this call).
        /// For example, 'My string {"subscriberId:12345678", number: 10, boolean: true, string:"some text message"}'
        /// </param>
        public Async<GameEventResponse> SendGroupEvent(string pName, List<string> pGroupIds, string pPropertiesJSON)
        {
            JValue properties = null;

            // A null or empty JSON string means no properties, not an error.
            if (string.IsNullOrEmpty(pPropertiesJSON) == false)
            {
                properties = JValue.Parse(pPropertiesJSON);
                // Parse returning null is treated as invalid JSON and answered at once with
                // InvalidPropertiesJSON.
                if (properties == null)
                    return Async<GameEventResponse>.MakePrecompleted(GameEventResponse.InvalidPropertiesJSON);
            }

            return SendGroupEvent(pName, pGroupIds, properties);
        }

        /// <summary>
        /// This method sends a Game Event notification to the specified group and with the JValue.Properties map
        /// With JValue.Property you can add additional information to the call which is used for analytics as part of the DevZone game "game Event" reporting
        /// </summary>
        /// <returns>
        /// Asynchronous result of the request - if successful GameEventResponse.Success otherwise a GameEventResponse error value
        /// </returns>
        /// <param name="pName">Unique name of the event.</param>
        /// <param name="pGroupIds"> List of groupIds to send the game event to</param>        
        /// <param name="pProperties"> A jValue.Properties instance containing values that will be used to create a Json payload stored with the game event.  
        /// To create the json value see: public JValue (IEnumerable<KeyValuePair<string, JValue>> pProperties) in JValue            
        public Async<GameEventResponse> SendGroupEvent(string pName, List<string> pGroupIds, JValue pProperties)
        {
            // Unauthorized calls complete immediately with Failure and never reach the backend.
            if (!_connect.IsAuthorized)
                return Async<GameEventResponse>.MakePrecompleted(GameEventResponse.Failure);

            GameEventResponse errorResponse;
            // Name is checked before the id list, so a bad name reports InvalidName even when the
            // list is also empty.
            if (!AreParametersValid(pName, pGroupIds, pProperties, out errorResponse))
            {
                return Async<GameEventResponse>.MakePrecompleted(errorResponse);
            }

			List<long> targetGroupIds = null;
			// Any id that is not a valid 64-bit integer, such as "abc" or a value beyond the long
			// range, fails the whole request with Failure instead of dropping that id.
			try
			{
				targetGroupIds = ConvertListOfStringToListOfLong(pGroupIds);
			}
			catch
			{
				return Async<GameEventResponse>.MakePrecompleted(GameEventResponse.Failure);
			}

            // The backend only reports success or failure, so server detail is reduced to Success
            // or Failure.
            Func<bool, GameEventResponse> interpretResult = (bool pSuccess) =>
            {
                return pSuccess ? GameEventResponse.Success : GameEventResponse.Failure;
            };

			return _gameEventsBackend.SendGroupEvent(pName, targetGroupIds, pProperties).Then(interpretResult);             
        }


        /// <summary>
        /// This method sends a Game Event notification to the specified users            
        /// </summary>
        /// <returns>
        /// Asynchronous result of the request - if successful GameEventResponse.Success otherwise a GameEventResponse error value
        /// </returns>
        /// <param name="pName">Unique name of the game event</param>
        /// /// <param name="pUserIds"> List of userIds to send the game event to</param>
        public Async<GameEventResponse> SendPrivateEvent(string pName, List<string> pUserIds)
        {   
            // The cast selects the string overload, since a bare null would be ambiguous.
            return SendPrivateEvent(pName, pUserIds, (string)null);
        }

        /// <summary>
        /// This method sends a Game Event notification to the specified users with the supplied properties as a JSON string.
        /// Properties are optional and used for further analytics as part of the DevZone game "Game Event" reporting
        /// </summary>
        /// <returns>
        /// Asynchronous result of the request - if successful GameEventResponse.Success otherwise a GameEventResponse error value
        /// </returns>
        /// <param name="pName">Unique name of the event.</param>
        /// <param name="pUserIds"> List of userIds to send the game event to</param>
        /// <param name="pPropertiesJSON"> A client supplied JSON string which is used for analytics (note: escaped Json strings are for protocol transmission not for this call).
        /// For example, 'My string {"subscriberId:12345678", number: 10, boolean: true, string:"some text message"}'
        /// </param>
        public Async<GameEventResponse> SendPrivateEvent(string pName, List<string> pUserIds, string pPropertiesJSON)
        {
            JValue properties = null;

            if (string.IsNullOrEmpty(pPropertiesJSON) == false)
            {
                properties = JValue.Parse(pPropertiesJSON);
                if (properties == null)
                    return Async<GameEventResponse>.MakePrecompleted(GameEventResponse.InvalidPropertiesJSON);
            }

            return SendPrivateEvent(pName, pUserIds, properties);
        }


        /// <summary>
        /// This method sends a Game Event notification to the specified users and with the JValue.Properties map
        /// With JValue.Property you can add additional information to the call which is used for analytics as part of the DevZone game "game Event" reporting
        /// </summary>
        /// <returns>
        /// Asynchronous result of the request - if successful GameEventResponse.Success otherwise a GameEventResponse error value
        /// </returns>
        /// <param name="pName">Unique name of the event.</param>
        /// <param name="pUserIds"> List of userIds to send the game event to</param>        
        /// <param name="pProperties"> A jValue.Properties instance containing values that will be used to create a Json payload stored with the game event.  
        /// To create the json value see: public JValue (IEnumerable<KeyValuePair<string, JValue>> pProperties) in JValue            
        public Async<GameEventResponse> SendPrivateEvent(string pName, List<string> pUserIds, JValue pProperties)
        {
            // Same order as the group path: authorization, then parameters, then id conversion.
            if (!_connect.IsAuthorized)
                return Async<GameEventResponse>.MakePrecompleted(GameEventResponse.Failure);
            
            GameEventResponse errorResponse;
            if (!AreParametersValid(pName, pUserIds, pProperties, out errorResponse))
            {
                return Async<GameEventResponse>.MakePrecompleted(errorResponse);
            }

			List<long> targetUserIds = null;
			try
			{
				// One unparsable user id fails the whole call; no partial send happens.
				targetUserIds = ConvertListOfStringToListOfLong(pUserIds);
			}
			catch
			{
				return Async<GameEventResponse>.MakePrecompleted(GameEventResponse.Failure);
			}

            Func<bool, GameEventResponse> interpretResult = (bool pSuccess) =>
            {
                return pSuccess ? GameEventResponse.Success : GameEventResponse.Failure;
            };

            return _gameEventsBackend.SendPrivateEvent(pName, targetUserIds, pProperties).Then(interpretResult);
        }


        /// <summary>
        /// Reports only the first problem found; an empty or null id list gives the generic
        /// Failure, not a dedicated code.
        /// </summary>
        private bool AreParametersValid(string pName, List<string> pIdList, JValue pProperties, out GameEventResponse pErrorResponse)
        {
            pErrorResponse = GameEventResponse.Success;
            bool isValid = true;

            if (!IsNameValid(pName))
            {
                pErrorResponse = GameEventResponse.InvalidName;
                isValid = false;
            }
			else if (pIdList == null || pIdList.Count == 0)
			{
				 pErrorResponse = GameEventResponse.Failure;
				 isValid = false;
			}

            return isValid;
        }

		private List<long> ConvertListOfStringToListOfLong(List<string> pList)
		{
			List<long> convertedList = new List<long>();
			for (int i=0;i < pList.Count ;i++)
			{
				// Convert.ToInt64 turns a null string into 0 rather than throwing, so a null entry
				// becomes id 0.
				convertedList.Add(Convert.ToInt64(pList[i]));
			}
			return convertedList;
		}

        private bool IsNameValid(string pName)
        {
            // Whitespace-only names are rejected as well as null or empty ones.
            if (string.IsNullOrEmpty(pName) || string.IsNullOrEmpty(pName.Trim())) 
                return false;

            if (pName.Length > _maxEventNameLength) 
                return false;

            // Only the space character is refused; tabs and other whitespace inside a name pass.
            if (pName.Contains(" "))
                return false;

            return true;
        }
    }
}
