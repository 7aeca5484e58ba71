/*
 * Asks the backend shop to reset the user's limits. Execute posts the user ID to
 * shop/restartLimits with the default auth scheme. HandleResponseObject syncs the server clock,
 * then succeeds unless the response's data version requires a game data update.
 */
using System.Collections;
using System.Collections.Generic;

using ChallengeControllerInternals;
using Garravel;

public class RestockCommand : BaseCommandWithAuth
{
    string userID;
    string token;
    DataLibrary dataLibrary;
    BackendController backendController;

    public RestockCommand(string userID, string token, DataLibrary dataLibrary, BackendController backendController) {
        this.userID = userID;
        this.token = token;
        this.dataLibrary = dataLibrary;
        this.backendController = backendController;
    }

    public bool success { get; private set; }

    public override void Execute() {
        Dictionary <string, object> requestData = new Dictionary <string, object>();
        requestData["userId"] = userID;
        StartRequest(BackendConstants.BACKEND_CONTROLLER_URL, "shop", "restartLimits", token, requestData, BackendConstants.DEFAULT_SCHEME);
        userID = null;
        token = null;
    }

    protected override void HandleResponseObject(object responseObject) {
        IDictionary data = (IDictionary) responseObject;
        var tmpVersion = BackendController.ExtractVersionFromResponse(data, this.backendController.GetTarget());
        var reuqestTimestamp = DataUtils.SafeGetLong (data, "timestamp", 0L);
        // The clock is updated before the version check, so even a response that ends in failure
        // adjusts the offset; a zero or missing timestamp leaves it alone.
        if (reuqestTimestamp != 0L) {
            this.backendController.UpdateServerTimeOffset(TimeUtils.DateTimeFromTimestampInMiliseconds((double)reuqestTimestamp), RequestDuration * 0.5);
        }
        // No error code is read from the response; only the data version decides between failure
        // and success.
        if (dataLibrary.CheckIfGameDataRequireUpdate(tmpVersion)) {
            NotifyCommandFailAndCleanup();
        }
        else {
            NotifyCommandSuccessAndCleanup();
        }
    }

}
