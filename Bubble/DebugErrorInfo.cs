/*
 * Shows a fixed error message on a label and says where details are: the clipboard, or a file path
 * once SetPath has stored one.
 */
using UnityEngine;
using Parse;

public class DebugErrorInfo : MonoBehaviour
{
    private const string exceptionString = "An exception occured.\nGame can not be continued.";
    private const string debugString = "You tracked that something is wrong.\nGame can not be continued.";
    private const string clipBoardString = "\nSee details in clipboard.";
    private const string fileString = "\nSee details in ";

    public UILabel label;
    private string path = string.Empty;

    void OnEnable()
    {
        label.text = exceptionString;
    }

    void SetPath(string path)
    {
        this.path = path;
        label.text = exceptionString + fileString + path;
    }

    void SetDebug()
    {
        // Without a stored path, the message points to the clipboard.
        if (string.IsNullOrEmpty(path))
        {
            label.text = debugString + clipBoardString;
        }
        else
        {
            label.text = debugString + fileString + path;
        }
    }
}
