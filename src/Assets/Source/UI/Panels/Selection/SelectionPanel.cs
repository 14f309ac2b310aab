/*
 * Shows a list of selectable rows built from a prefab, one per data item. Initialize removes any
 * old rows, then instantiates the new ones; rows whose prefab has an ISelectionElement are tracked
 * with their data and index. A click reports (index, data) through OnElementSelected and may hide
 * the panel. Show and Hide switch visibility, claim Esc as a close key and update tutorial
 * graphics, and Hide also reports (-1, null). Because Destroy takes effect only at the end of the
 * frame, old children still hold sibling slots, so _numDestroyed offsets later sibling indices.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class SelectionPanel : MonoUIPanel, IHideable
{
    public ScrollRect scrollRect;
    public RectTransform layoutContent;
    public GameObject dividerPrefab;
    public Button buttonUp;
    public Button buttonDown;
    public Action<int, object> OnElementSelected;
    public TextMeshProUGUI titleText;
    public GameObject actionTextDivider;
    public TextMeshProUGUI actionText;
    public SortButtons sortButtons;
    public Action OnShow;
    public Action OnHide;
    
    public bool IsVisible { get; private set; }
    public object UserData { get; set; }

    /// <summary>
    /// Whether a click on a row hides the panel; Initialize sets it each time.
    /// </summary>
    private bool autoHide = true;

    private List<SelectionElement> elements = new List<SelectionElement>();

    /// <summary>
    /// Number of children queued for destruction by the last Initialize. They stay in layoutContent
    /// until the frame ends, so AddElement and AddDivider add this count to sibling indices. Show
    /// and Hide reset it to 0.
    /// </summary>
    private int _numDestroyed;

    /// <summary>
    /// The scroll button listeners are added only once, so repeated Initialize calls don't stack
    /// them.
    /// </summary>
    private bool _scrollButtonsBound;

    public override void Show()
    {
        // A second Show while visible does nothing, so the Esc handler isn't subscribed twice.
        if (IsVisible)
        {
            return;
        }
        
        AudioManager.PlayAudio("ui_menu_option_open", gameObject);
        _numDestroyed = 0;

        base.Show();

        IsVisible = true;
        
        OnShow?.Invoke();
        
        gameObject.SetActive(true);
        
        GameManager.Input.OverrideEsc(true);
        
        GameManager.Input.Actions.MainView.PauseMenu.performed += OnPauseKey;
        
        // Tutorial.
        GameManager.Tutorial.SetBarkGraphicState("TB_04B.5", 1, -1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_11B.2", 2, -1, -1);
    }

    private void OnPauseKey(InputAction.CallbackContext ctx)
    {
        Hide();
    }

    public override void Hide()
    {
        if (IsVisible)
        {
            AudioManager.PlayAudio("ui_menu_option_close", gameObject);
            GameManager.Input.OverrideEsc(false);
            GameManager.Input.Actions.MainView.PauseMenu.performed -= OnPauseKey;
            
            _numDestroyed = 0;
            // (-1, null) is sent on every hide, including right after a selection when autoHide is
            // on.
            OnElementSelected?.Invoke(-1, null);
            
            base.Hide();
            
            IsVisible = false;
            
            OnHide?.Invoke();
          
            if (gameObject != null)
            {
                gameObject.SetActive(false);
            }

            GameManager.Tutorial.SetBarkGraphicState("TB_04B.5", 0, -1, -1);
            GameManager.Tutorial.SetBarkGraphicState("TB_11B.2", 0, 2, -1);
        }
    }
    
    public void Initialize(GameObject prefab, object[] data, string title, bool hideAutomatically = true)
    {
        titleText.SetText(title);
        actionText?.SetText(Localize.GetText("UI/GenericSelection/Action"));
        
        if (elements.Count > 0)
        {
            // Counts every child, dividers included, before queuing them all for destruction.
            _numDestroyed = layoutContent.childCount;
            foreach (Transform a in layoutContent)
            {
                Object.Destroy(a.gameObject);
            }

            elements.Clear();
        }

        for (int i = 0; i < data.Length; i++)
        {
            GameObject obj = Instantiate(prefab, layoutContent);
            var component = obj.GetComponent<ISelectionElement>();
            
            // Rows without an ISelectionElement are still instantiated but aren't tracked, so
            // tracked indices can skip numbers.
            if(component != null)
            {
                component.OnSelected += OnElementClicked;
                component.Initialize(this, data[i]);
                
                elements.Add(new SelectionElement(obj, component, data[i], i));
            }
        }
        if (!_scrollButtonsBound)
        {
            buttonUp?.onClick.AddListener(() => OnScrollRectButton(1));
            buttonDown?.onClick.AddListener(() => OnScrollRectButton(-1));
            _scrollButtonsBound = true;
        }

        autoHide = hideAutomatically;
    }

    public int GetNumElements()
    {
        return elements.Count;
    }
    
    public SelectionElement GetElement(int index)
    {
        return elements[index];
    }
    
    public ISelectionElement AddElement(GameObject prefab, object data, int index = -1)
    {
        GameObject obj = Instantiate(prefab, layoutContent);
        var component = obj.GetComponent<ISelectionElement>();
        
        if (component != null)
        {
            component.OnSelected += OnElementClicked;
            component.Initialize(this, data);

            if (index != -1)
            {
                // On an empty list the row is appended whatever index is given, where Insert would
                // throw for an index above 0.
                if (elements.Count == 0)
                {
                    elements.Add(new SelectionElement(obj, component, data, index));
                }
                else
                {
                    elements.Insert(index, new SelectionElement(obj, component, data, index));
                }
                // For example, with 3 old children pending destruction, index 1 becomes sibling 4.
                obj.transform.SetSiblingIndex(index + _numDestroyed);

                // Renumbers the rows after the insert so Index matches list position; inserting at
                // 1 into rows 0 to 2 turns the old 1 and 2 into 2 and 3.
                for (int i = index + 1; i < elements.Count; i++)
                {
                    elements[i].Index = i;
                }
            }
            else
            {
                elements.Add(new SelectionElement(obj, component, data, elements.Count));
            }
        }
        
        return component;
    }
    
    public void AddDivider(int index, string text)
    {
        GameObject obj = Instantiate(dividerPrefab, layoutContent);
        obj.GetComponentInChildren<TextMeshProUGUI>().text = text;
            
        // Dividers aren't tracked in elements, so the index here is a sibling position among rows
        // and dividers, offset past pending destroyed children.
        index += _numDestroyed;
            
        obj.transform.SetSiblingIndex(index);
    }
    
    private void OnElementClicked(ISelectionElement element_)
    {
        AudioManager.PlayAudio("ui_menu_option_button_press", gameObject);

        for (int i = 0; i < elements.Count; i++)
        {
            if (elements[i].Element == element_)
            {
                // Reports the stored Index and Data of the row found by reference, not the loop
                // position.
                OnElementSelected?.Invoke(elements[i].Index, elements[i].Data);
                break;
            }
        }
        
        if(autoHide) Hide();
    }

    public void OnScrollRectButton(float direction)
    {
        AudioManager.PlayAudio("ui_page_turn");

        if (elements.Count < 1) return;
        
        // Row height is estimated as content height divided by tracked rows. For example, content
        // 500 with 10 rows gives 50, a 180 viewport fits 3 rows, and each click moves by 1/7.
        float internalScale = layoutContent.rect.size.y / (elements.Count);
        int numOfCellsThatCanDisplay = Mathf.FloorToInt(scrollRect.viewport.rect.size.y / internalScale);

        // Nothing scrolls when all rows fit in the viewport.
        if (elements.Count <= numOfCellsThatCanDisplay)
            return;

        scrollRect.verticalNormalizedPosition += direction / (elements.Count - numOfCellsThatCanDisplay);
    }
}

/// <summary>
/// Record of one tracked row: its instance, its selection component, the data it was built from,
/// and an Index that AddElement renumbers on insert.
/// </summary>
public class SelectionElement
{
    public GameObject GameObject;
    public ISelectionElement Element;
    public object Data;
    public int Index;

    public SelectionElement(GameObject obj, ISelectionElement Element_, object Data_, int Index_)
    {
        GameObject = obj;
        Element = Element_;
        Data = Data_;
        Index = Index_;
    }
}
