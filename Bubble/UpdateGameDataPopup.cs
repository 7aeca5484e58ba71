/*
 * Popup that, on Awake, sets its description label to the game update message key.
 */
using UnityEngine;
using Garravel;

public class UpdateGameDataPopup : Match3Popup
{
    [NotEmptyReference]
    public UILabel descriptionLabel;

    protected override void Awake()
    {
        base.Awake();
        descriptionLabel.SetLocalizationKey("game_update.message");
    }
}
