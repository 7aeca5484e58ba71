using System;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using UnityEngine;


public static class GooglePlayGameServices
{
    public const string ON_AUTHENTICATED_CHANGE_EVENT = "GPGSAuthChange";

    public static void Initialize()
    {
        #if UNITY_ANDROID || UNITY_IOS
        // Create client configuration
        var config = new PlayGamesClientConfiguration.Builder()
            .Build();

        // Initialize the Google Play-Games platform for Unity
        PlayGamesPlatform.InitializeInstance(config);

        // Recommended for debugging:
        PlayGamesPlatform.DebugLogEnabled = true;

        // Activate the Google Play-Games platform
        PlayGamesPlatform.Activate();


        Evt<bool>.Dispatch(ON_AUTHENTICATED_CHANGE_EVENT, IsAuthenticated());
        #endif
    }

    public static bool IsAuthenticated()
    {
        #if UNITY_ANDROID || UNITY_IOS
        return PlayGamesPlatform.Instance.IsAuthenticated();
        #endif
        return false;
    }

    /// Sign in user
    public static void Authenticate(Action<bool> callback)
    {
        #if UNITY_ANDROID || UNITY_IOS
        Social.localUser.Authenticate((authenticated) =>
        {
            Evt<bool>.Dispatch(ON_AUTHENTICATED_CHANGE_EVENT, authenticated);

            if (callback != null)
                callback(authenticated);
        });
        #endif
    }

    /// Sign out user
    public static void SignOut()
    {
        #if UNITY_ANDROID || UNITY_IOS
        PlayGamesPlatform.Instance.SignOut();

        Evt<bool>.Dispatch(ON_AUTHENTICATED_CHANGE_EVENT, IsAuthenticated());
        #endif
    }

    public static void IncrementAchievement(string achievementId, int steps, Action<bool> callback)
    {
        #if UNITY_ANDROID || UNITY_IOS
        if (callback != null && !String.IsNullOrEmpty(achievementId) && steps > 0)
            PlayGamesPlatform.Instance.IncrementAchievement(achievementId, steps, callback);
        #endif
    }

    public static void AchievementComplete(string achievementId, Action<bool> callback)
    {
        #if UNITY_ANDROID || UNITY_IOS
        if (callback != null && !String.IsNullOrEmpty(achievementId))
            Social.ReportProgress(achievementId, 100.0, callback);
        #endif
    }

    public static void ShowAchievements()
    {
        #if UNITY_ANDROID || UNITY_IOS
        PlayGamesPlatform.Instance.ShowAchievementsUI();
        #endif
    }
}

public static class GooglePlayGameServicesAchievementsMediator
{
    public static void OnAchievementComplete(int achievementId)
    {
        string achievementStringId = TranslateAchievementIdFromQuaravelToGooglePlay(achievementId);
        if (!String.IsNullOrEmpty(achievementStringId))
            GooglePlayGameServices.AchievementComplete(achievementStringId, (success) =>
            {
                if (!success)
                    Debug.LogError("Can't unlock achievement in Google Play Games Services. achievementId=" + achievementId + ", achievementKey=" + achievementStringId);
            });
    }

    public static void OnAchievementProgress(int achievementId, int oldValue, int newValue)
    {
        string achievementStringId = TranslateAchievementIdFromQuaravelToGooglePlay(achievementId);
        if (!String.IsNullOrEmpty(achievementStringId))
            GooglePlayGameServices.IncrementAchievement(achievementStringId, newValue - oldValue, (success) =>
            {
                if (!success)
                    Debug.LogError("Can't increment achievement in Google Play Games Services. achievementId=" + achievementId + ", achievementKey=" + achievementStringId);
            });
    }

    public static String TranslateAchievementIdFromQuaravelToGooglePlay(int achievementId)
    {
        bool isBeta = false;
        if (isBeta)
        {
            switch (achievementId)
            {
                case 119: /*Can you see us now?*/                   return "BETA_ACHIEVEMENT_ID_119";
                case 137: /*Cubestruction*/                         return "BETA_ACHIEVEMENT_ID_137";
                case 147: /*I want cake, plenty of cake!*/           return "BETA_ACHIEVEMENT_ID_147";
                case 117: /*Bomb*/                                  return "BETA_ACHIEVEMENT_ID_117";
                case 128: /*Burn rubber*/                           return "BETA_ACHIEVEMENT_ID_128";
                case 129: /*Getting high*/                          return "BETA_ACHIEVEMENT_ID_129";
                case 138: /*Im a do-doody decythe*/                 return "BETA_ACHIEVEMENT_ID_138";
                case 150: /*Hocus Pocus, Pickadocus!*/              return "BETA_ACHIEVEMENT_ID_150";
                case 118: /*Lady Bird*/                             return "BETA_ACHIEVEMENT_ID_118";
                case 121: /*Masterful*/                             return "BETA_ACHIEVEMENT_ID_121";
                case 146: /*Trickster*/                             return "BETA_ACHIEVEMENT_ID_146";
                case 116: /*Power up!*/                             return "BETA_ACHIEVEMENT_ID_116";
                case 122: /*Pro bubble pin*/                        return "BETA_ACHIEVEMENT_ID_122";
                case 120: /*Shapeshifter*/                          return "BETA_ACHIEVEMENT_ID_120";
                case 136: /*Tech savvy*/                            return "BETA_ACHIEVEMENT_ID_136";
            }
        }
        else
        {
            switch (achievementId)
            {
                case 119: /*Can you see us now?*/                   return "ACHIEVEMENT_ID_119";
                case 137: /*Cubestruction*/                         return "ACHIEVEMENT_ID_137";
                case 147: /*I want cake, plenty of cake!*/          return "ACHIEVEMENT_ID_147";
                case 117: /*Bomb*/                                  return "ACHIEVEMENT_ID_117";
                case 128: /*Burn rubber*/                           return "ACHIEVEMENT_ID_128";
                case 129: /*Getting high*/                          return "ACHIEVEMENT_ID_129";
                case 138: /*Im a do-doody decythe*/                 return "ACHIEVEMENT_ID_138";
                case 150: /*Hocus Pocus, Pickadocus!*/              return "ACHIEVEMENT_ID_150";
                case 118: /*Lady Bird*/                             return "ACHIEVEMENT_ID_118";
                case 121: /*Masterful*/                             return "ACHIEVEMENT_ID_121";
                case 146: /*Trickster*/                             return "ACHIEVEMENT_ID_146";
                case 116: /*Power up!*/                             return "ACHIEVEMENT_ID_116";
                case 122: /*Pro bubble pin*/                        return "ACHIEVEMENT_ID_122";
                case 120: /*Shapeshifter*/                          return "ACHIEVEMENT_ID_120";
                case 136: /*Tech savvy*/                            return "ACHIEVEMENT_ID_136";
                case 148/*I Have You Now, Cake. Let Us See How You Taste.*/:   break;
                case 149/*Field Of Weirdness*/:                                break;
            }
        }
        return null;
    }
}
