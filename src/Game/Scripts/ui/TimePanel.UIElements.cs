/*
 * Shows game time in a UI Toolkit Label named "Time" with two decimals; pause state and speed are
 * stored but not displayed.
 */
using UnityEngine;
using UnityEngine.UIElements;


public class TimePanelElement : VisualElement
{
    public class UxmlFactory : UxmlFactory<TimePanelElement, VisualElement.UxmlTraits> { }

    Label _timeText;
    string foo;

    bool _isPaused;
    float _currentSpeed;

    public TimePanelElement()
    {
        RegisterCallback<GeometryChangedEvent>(OnGeometryChange);
    }

    /// <summary>
    /// Runs once: the Label query waits for the first layout pass, and the handler then removes
    /// itself.
    /// </summary>
    private void OnGeometryChange(GeometryChangedEvent e)
    {
        _timeText = this.Q<Label>("Time");
        UnregisterCallback<GeometryChangedEvent>(OnGeometryChange);
    }

    public void UpdatePanel(GameTime t)
    {
        _isPaused = t.IsPaused;
        _currentSpeed = t.CurrentGameSpeed;

        if (_timeText != null)
        {
            _timeText.text = t.Time.ToString("F2");
        }
    }
}
