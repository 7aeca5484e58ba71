/*
 * Fetches engagement responses from the Connect analytics service for levels, gates and the
 * connect decision point. Each response is stored in the user's custom data under its
 * decision-point name, and null is stored to clear the entry when a response is empty. Level
 * requests are throttled to one batch per 300 seconds and placed on a shared static queue that
 * runs one request at a time. Each level's success handler, or the catch block when the request
 * throws, starts the next request, and the data library is synchronized once the queue is empty.
 * Gate and connect requests run outside the queue and synchronize right after storing their
 * result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Quaravel;

public static class Engagement
{
    public const string maxMovesAddition = "dMoves";
    public const string diamondStarsAddition = "dStars";

    /// <summary>
    /// Shared by every call and not cleared here, so entries left over from an earlier batch run
    /// before a newer batch's entries.
    /// </summary>
    private static Queue<Action> engagementRequestsQueue = new Queue<Action>();

    public static string LevelDecisionPoint(int levelIndex)
    {
        // Level indices are zero-based while names are one-based: index 0 gives "level1".
        return "level" + (levelIndex + 1);
    }

    public static string GateDecisionPoint(int gateNumber)
    {
        return "gate" + gateNumber;
    }

    public static string GetConnectDecisionPoint()
    {
        return "palConnect";
    }

    public static void RequestAllLevelEngagements(this Connect connect, DataLibrary dataLibrary)
    {
        UserData userData = dataLibrary.userData;
        // The time of the last batch is kept in custom data as a UTC file-time string and parsed
        // back here.
        DateTime lastUpdate = DateTime.FromFileTimeUtc(Convert.ToInt64(userData.GetCustomData("engagementTimeStamp")));
        DateTime currentUtc = DateTime.UtcNow;
        // The new stamp is written before any request is sent, so calls made within 300 seconds of
        // it do nothing, even if the earlier batch has not finished.
        if (currentUtc.Subtract(lastUpdate).TotalSeconds > 300)
        {
            userData.SetCustomData("engagementTimeStamp", currentUtc.ToFileTimeUtc().ToString());

            int availableLevelsCount = dataLibrary.AvailableLevelsCount;
            // Keeps the starting level within 0..availableLevelsCount; at the upper bound only the
            // downward side adds indices.
            int levelForEngagement = Mathf.Clamp(userData.unlockedLevel.GetValue(), 0, availableLevelsCount);
            var indices = new List<int>(availableLevelsCount);

            // Indices spread outward from the unlocked level, upper side first: with unlocked
            // level 5 and 20 levels the list is 5, 4, 6, 3, 7, 2 and so on.
            int min = levelForEngagement - 1, max = levelForEngagement;
            int i = 0;

            // Ten rounds of up to two indices cap a batch at 20 requests; with no available levels
            // the list stays empty and the chain below goes straight to synchronizing.
            while ((min >= 0 || max < availableLevelsCount) && i < 10)
            {
                if (min == max)
                {
                    indices.Add(min);
                }
                else
                {
                    if (max < availableLevelsCount)
                        indices.Add(max);
                    if (min >= 0)
                        indices.Add(min);
                }

                --min;
                ++max;
                ++i;
            }

            foreach (var index in indices)
            {
                // Local copy so each queued lambda keeps its own index.
                int _index = index;
                engagementRequestsQueue.Enqueue(() =>
                {
                    connect.RequestLevelEngagement(dataLibrary, _index);
                });
            }

            // Starts the chain; each later step is started from the previous request's completion.
            PerformNextEngagementRequest(dataLibrary);
        }
    }

    public static void RequestLevelEngagement(this Connect connect, DataLibrary dataLibrary, int index)
    {
        int levelIndex = index;
        string decisionPoint = LevelDecisionPoint(levelIndex);

        Action<Dictionary<string, object>> onSuccess = (Dictionary<string, object> response) =>
        {
            if (response == null || response.Count == 0)
            {
                // This level has no engagement associated - ensure that any previous engagement is removed
                ApplyLevelAngagement(levelIndex, null, dataLibrary);
            }
            else
            {
                ApplyLevelAngagement(levelIndex, response, dataLibrary);
            }

            // A request that throws is logged and the catch block below moves on to the next one.
            PerformNextEngagementRequest(dataLibrary);
        };

        try
        {
            var parameters = new Dictionary<string, object>();
            // The response arrives through onSuccess, which stores it and then advances the queue;
            // no parameters are sent with the request.
            connect.Analytics.RequestGameEngagement(decisionPoint, parameters)
                .Wait(onSuccess);
        }
        catch (Exception e)
        {
            // A failure here still advances the level queue, as the success handler does.
            Debug.LogWarning(e);
            PerformNextEngagementRequest(dataLibrary);
        }
    }

    /// <summary>
    /// Not queued and not throttled: one request for one gate, with any exception only logged.
    /// </summary>
    public static void RequestGateEngagement(this Connect connect, DataLibrary dataLibrary, int gateNumber)
    {
        string decisionPoint = GateDecisionPoint(gateNumber);
        Action<Dictionary<string, object>> onSuccess = (Dictionary<string, object> response) =>
        {
            if (response == null || response.Count == 0)
            {
                // This gate has no engagement associated - ensure that any previous engagement is removed
                ApplyGateAngagement(gateNumber, null, dataLibrary);
            }
            else
            {
                ApplyGateAngagement(gateNumber, response, dataLibrary);
            }
        };

        try
        {
            var parameters = new Dictionary<string, object>();
            connect.Analytics.RequestGameEngagement(decisionPoint, parameters)
                .Wait(onSuccess);
        }
        catch (Exception e)
        {
            Debug.LogWarning(e);
        }
    }

    /// <summary>
    /// A single request for the connect decision point, handled like a gate request.
    /// </summary>
    public static void RequestConnectEngagement(this Connect connect, DataLibrary dataLibrary)
    {
        string decisionPoint = GetConnectDecisionPoint();
        Action<Dictionary<string, object>> onSuccess = (Dictionary<string, object> response) =>
        {
            if (response == null || response.Count == 0)
            {
                // Any previous engagement is removed
                ApplyConnectAngagement(null, dataLibrary);
            }
            else
            {
                ApplyConnectAngagement(response, dataLibrary);
            }
        };

        try
        {
            var parameters = new Dictionary<string, object>();
            connect.Analytics.RequestGameEngagement(decisionPoint, parameters)
                .Wait(onSuccess);
        }
        catch (Exception e)
        {
            Debug.LogWarning(e);
        }
    }

    /// <summary>
    /// Runs at most one queued request per call; because level requests call back into this method
    /// when done, the queue is drained one request at a time.
    /// </summary>
    private static void PerformNextEngagementRequest(DataLibrary dataLibrary)
    {
        if (engagementRequestsQueue.Count > 0)
        {
            var nextAction = engagementRequestsQueue.Dequeue();
            if (nextAction != null)
            {
                nextAction();
            }
        }
        else
        {
            // Reached when nothing is left, so level results stored during the batch are
            // synchronized together.
            dataLibrary.Synchronize(false);
        }
    }

    private static void ApplyLevelAngagement(int levelIndex, Dictionary<string, object> response, DataLibrary dataLibrary)
    {
        // No synchronization here; it waits until the level queue is empty.
        dataLibrary.userData.SetCustomData(LevelDecisionPoint(levelIndex), response);
    }

    private static void ApplyGateAngagement(int gateNumber, Dictionary<string, object> response, DataLibrary dataLibrary)
    {
        // Gate results are synchronized at once since they are outside the queue.
        dataLibrary.userData.SetCustomData(GateDecisionPoint(gateNumber), response);
        dataLibrary.Synchronize(false);
    }

    private static void ApplyConnectAngagement(Dictionary<string, object> response, DataLibrary dataLibrary)
    {
        dataLibrary.userData.SetCustomData(GetConnectDecisionPoint(), response);
        dataLibrary.Synchronize(false);
    }
}
