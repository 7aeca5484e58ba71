/*
 * Each time the label renders, copies the listed colour properties from the reference material
 * onto the material being drawn. ExecuteInEditMode makes this apply in the editor as well; the
 * handler is attached in Awake and detached in OnDestroy.
 */
using UnityEngine;

[RequireComponent(typeof(UILabel))]
[ExecuteInEditMode]
public class UIComboText : MonoBehaviour
{
    public string[] colorNames;

    public Material propertiesValues;

    private UILabel label;

    void Awake()
    {
        label = GetComponent<UILabel>();
        label.onRender += OnRender;
    }

    void OnDestroy()
    {
        label.onRender -= OnRender;
    }

    void OnRender(Material material)
    {
        // Skipped when no reference material or no name list is set.
        if (propertiesValues && colorNames != null)
        {
            foreach (string colorName in colorNames)
            {
                material.SetColor(colorName, propertiesValues.GetColor(colorName));
            }
        }
    }
}
