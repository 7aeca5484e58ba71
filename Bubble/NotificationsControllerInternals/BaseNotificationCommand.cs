/*
 * Shared response handling for the notification commands. HandleResponseObject resets errorCode
 * and fails with OutdatedGameData when the response's data version requires an update. Otherwise
 * it syncs the controller's server clock and copies any server error code into errorCode.
 * Subclasses call it first, then read errorCode to decide whether to go on with their own parsing.
 */
using System;
using System.Collections;
using Garravel;
using System.Collections.Generic;
using ChallengeControllerInternals;

namespace NotificationsControllerInternals {
    public abstract class BaseNotificationCommand : BaseCommandWithAuth {
        protected BackendController backendController;
        protected DataLibrary dataLibrary;
        public BaseNotificationCommand (BackendController backendController, DataLibrary dataLibrary) {
            this.backendController = backendController;
            this.dataLibrary = dataLibrary;
        }

        protected override void HandleResponseObject(object responseObject) {
            IDictionary data = (IDictionary) responseObject;
            // Reset so that a value left from an earlier handling never carries into this one.
            errorCode = CommandErrorCode.NoError;
            GameDataVersion actualVersion = BackendController.ExtractVersionFromResponse(data, backendController.GetTarget());
            if (dataLibrary.CheckIfGameDataRequireUpdate(actualVersion))
            {
                errorCode = CommandErrorCode.OutdatedGameData;
                NotifyCommandFailAndCleanup();
            }
            else 
            {
                double serverTimestamp = DataUtils.SafeGetDouble(data, "timestamp", 0.0);
                // A zero timestamp, which is also the default for an absent field, leaves the
                // clock offset unchanged.
                if (serverTimestamp != 0.0)
                {
                    DateTime serverDateTime = TimeUtils.DateTimeFromTimestampInMiliseconds(serverTimestamp);
                    double estimatedDelay = RequestDuration * 0.5; // server time update estimation error might be caculated as (reuqestDuration / 2) in assumption that request traveles symmetrically 
                    backendController.UpdateServerTimeOffset(serverDateTime, estimatedDelay);
                }
                IDictionary errorData = DataUtils.TryGetDictionaryElement<IDictionary>(data, "error");
                int errorCodeinternal = DataUtils.SafeGetInt(errorData, "code", (int)CommandErrorCode.NoError);
                // The default keeps NoError when no code is found; any nonzero code is taken as
                // the matching CommandErrorCode value.
                if (errorCodeinternal != 0)
                {
                    try
                    {
                        errorCode = (CommandErrorCode)errorCodeinternal;
                    }
                    catch (Exception)
                    {
                        errorCode = CommandErrorCode.Unknown;
                    }
                }
            }
        }
    }
}
