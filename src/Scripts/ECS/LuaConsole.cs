using System.Collections.Generic;
using Language.Lua;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using PixelCrushers.DialogueSystem;
using TMPro;
using DG.Tweening;
using Unity.Entities;
using Unity.Collections;
using System;

/// <summary>
/// In-game Lua console. Instance is set in Start, so it is null until the first console starts and
/// afterwards points at the most recently started one.
/// </summary>
public class LuaConsole : MonoBehaviour
{
    public int maxHistory = 20;

    public GameObject consolePanel;
    public ScrollRect scrollView;
    public TextMeshProUGUI scrollViewText;
    public TMP_InputField inputField;
    public Button closeButton;
    
    public bool IsVisible { get; private set; }

    private List<string> _history = new (); 
    private string _output = string.Empty;
    private int _inputFieldHistoryIndex = 0;
    private static LuaConsole _instance;
    public static LuaConsole Instance => _instance;

    void Start()
    {
        _instance = this;
        
        var submitEvent = new TMP_InputField.SubmitEvent();
        submitEvent.AddListener(SubmitString);
        // Assigning a new SubmitEvent replaces any submit listeners set up in the inspector.
        inputField.onSubmit = submitEvent;
        
        if (closeButton != null)
        {
            closeButton.onClick.AddListener(CloseConsole);
        }
    }

    /// <summary>
    /// Look for relevant Keys to modify Input field text
    /// </summary>
    private void ProcessInputKeys()
    {        
        var historyIndexChange = 0;
        
        //Handle arrows keys and hotkeys
        if (Input.GetKeyDown(KeyCode.UpArrow) || (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.P)))
        {
            historyIndexChange = -1;
        }
        
        // Checked after the up keys, so if both fire in one frame the index moves down.
        if (Input.GetKeyDown(KeyCode.DownArrow) || (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.N)))
        {
            historyIndexChange = 1;
        }
        
        //history Navigation
        if (historyIndexChange != 0)
        {
            inputField.ActivateInputField();
            
            _inputFieldHistoryIndex += historyIndexChange;
            // The index may equal the history count, which means a blank line past the newest
            // entry. With 3 entries, pressing Down at index 2 moves to 3 and clears the field.
            _inputFieldHistoryIndex = Mathf.Clamp(_inputFieldHistoryIndex, 0, _history.Count);
            inputField.text = _inputFieldHistoryIndex < _history.Count ? _history[_inputFieldHistoryIndex] : "";
        }
        
        //Move to start input
        if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.A))
        {
            inputField.MoveTextStart(false);
        }
        
        //Move to end input
        if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.E))
        {
            inputField.MoveTextEnd(false);
        }
    }

    /// <summary>
    /// Run whatever is in the input box
    /// </summary>
    /// <param name="cmd"></param>
    private void RunLuaCommand(string cmd)
    {
        //Just always put a try catch around running Lua
        try
        {
            string luaStr;
            // A leading "!" runs the text as a statement. Anything else is wrapped in return so
            // its value is echoed, so "1+2" runs as "return 1+2" and prints 3.
            if (cmd.StartsWith("!"))
            {
                luaStr = cmd.Substring(1);
            }
            else
            {
                luaStr = $"return {cmd}";
            }

            var result = Lua.Run(luaStr, true);

            //echo to console
            _output += $"<color=#60e060>> {cmd}</color>\n";
            _output += GetLuaResultString(result) + "\n";

            AddInputToHistory(cmd);
            inputField.ActivateInputField();
            // One past the newest entry, so the next Up recalls the command just run.
            _inputFieldHistoryIndex = _history.Count;
        }
        catch (Exception e)
        {
            // A failed command is not added to history, and its error goes to the top of the
            // output while echoes are appended at the bottom.
            _output = "[Exception] " + e.Message + "\n" + _output;
        }
    }

    /// <summary>
    /// Translate the Lua result into a human readable string
    /// </summary>
    private string GetLuaResultString(Lua.Result result)
    {
        if (!result.HasReturnValue)
        {
            return "";
        }
          
        if (!result.IsTable)
        {
            return result.AsString;
        }   
                
        //Display Tables
        return FormatTableResult(result);
    }

    /// <summary>
    /// Pretty string display of a table in the Lua Result class
    /// </summary>
    /// <param name="result"></param>
    /// <returns></returns>
    private string FormatTableResult(Lua.Result result)
    {
        if (!result.IsTable)
        {
            return result.AsString;
        }

        var table = result.AsTable;

        var sb = new System.Text.StringBuilder();
        sb.Append($"Table:\n");

        foreach (var key in table.Keys)
        {
            sb.Append($"[{key.ToString()}]: {table[key.ToString()].ToString()}\n");            
        }

        return sb.ToString();
    }

    private void AddInputToHistory(string inputHistory)
    {
        _history.Add(inputHistory);
        
        //Remove old entries to prevent takeup of memory
        if (_history.Count >= maxHistory)
        {
            _history.RemoveAt(0);
        }
    }

    /// <summary>
    /// Callback for when the input box text is submited
    /// </summary>
    /// <param name="str"></param>
    private void SubmitString(string str)
    {
        RunLuaCommand(str);
        scrollViewText.text = _output;
        inputField.text = string.Empty;
        
        // A normalized position of zero is the bottom, so the newest output scrolls into view.
        scrollView.DONormalizedPos(Vector2.zero, 0.05f);
    }

    /// <summary>
    /// Toggles the visibility of the console
    /// </summary>
    private void ToggleLuaConsole()
    {
        if(IsVisible)
        { 
            IsVisible = false;
            consolePanel.SetActive(false);
            // Info mode is blocked only while the console is visible.
            GameManager.InfoMode.BlockInfoMode(false);
        }
        else
        {
            IsVisible = true;
            consolePanel.SetActive(true);
            
            inputField.ActivateInputField();
            GameManager.InfoMode.BlockInfoMode(true);
        }
    }

    public void CloseConsole()
    {
        ToggleLuaConsole();
    }
}
