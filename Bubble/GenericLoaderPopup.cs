/*
 * Loading popup with a progress bar whose fill is 0 at Begin and 1 at Completed, with
 * UpdateProgress setting values in between, plus an optional hint label.
 */
using UnityEngine;
using Garravel;

public class GenericLoaderPopup : Match3Popup 
{
    [NotEmptyReference]
    public UISprite progressBar;

    [NotEmptyReference]
    public UILabel hintMessageLabel;

    public void Begin()
    {
        progressBar.fillAmount = 0f;
    }

    public void Completed()
    {
        progressBar.fillAmount = 1f;
    }

    public void UpdateProgress(float value)
    {
        progressBar.fillAmount = value;
    }

    public void SetHintMessage(string value)
    {
        if (hintMessageLabel)
        {
            hintMessageLabel.text = value;
        }
    }

    public override void Setup(int layer)
    {
        // NGUITools.SetLayer puts this object and its children on the layer.
        NGUITools.SetLayer(gameObject, layer);
    }
}
