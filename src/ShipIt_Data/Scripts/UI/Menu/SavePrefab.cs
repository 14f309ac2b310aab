/*
 * One row in a save or load file list. It shows a save's title, date and sigil, and highlights
 * while the pointer is over it. On click it either loads the file through the save manager and
 * hands the result to its load panel, or overwrites the file and notifies its save panel. Which of
 * the two it does depends on which Initialize overload ran, since each sets isLoad and only one
 * owner field. Deleting goes through a confirm dialog: the owner panel's hiding is switched off
 * while the dialog is open, switched back on when it answers, and the file list is reloaded after
 * a confirmed delete.
 */
using PixelCrushers;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SavePrefab : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

  /// <summary>
  /// True when the LoadGamePanel overload set this row up. OnClick, OnDelete and OnConfirmDelete
  /// all branch on it to pick an owner, so the other owner field stays unset.
  /// </summary>
  private bool isLoad;

  private LoadGamePanel ownerLoad;
  private SaveGamePanel ownerSave;

  public GameObject highlight;

  public Image sigilImage;
  public TextMeshProUGUI title;
  public TextMeshProUGUI date;

  private string filePath;
  private string _filename;

  public Image background;

  public Sprite backgroundOdd;
  public Sprite backgroundEven;

  public void Initialize(string title_, string date_, string filePath_, string filename,
                         string sigil, string color, bool odd, LoadGamePanel ownerLoad_) {
    _filename = filename;
    title.SetText(title_);
    date.SetText(date_);
    filePath = filePath_;
    isLoad = true;
    ownerLoad = ownerLoad_;
    // The odd flag picks between two row backgrounds, which gives the list alternating rows.
    background.sprite = odd ? backgroundOdd : backgroundEven;
    highlight.SetActive(false);
    SetSigil(sigil, color);
  }

  public void Initialize(string title_, string date_, string filePath_, string filename,
                         string sigil, string color, bool odd, SaveGamePanel ownerSave_) {
    _filename = filename;
    title.SetText(title_);
    date.SetText(date_);
    filePath = filePath_;
    isLoad = false;
    ownerSave = ownerSave_;
    background.sprite = odd ? backgroundOdd : backgroundEven;
    highlight.SetActive(false);
    SetSigil(sigil, color);
  }

  /// <summary>
  /// Once filePath is empty, OnClick only plays its sound and then skips both load and save.
  /// </summary>
  public void Clear() {
    title.SetText("");
    filePath = "";
  }

  private void SetSigil(string sigil, string color) {
    Sprite sprite = null;
    if (String.IsNullOrEmpty(sigil)) {
      sprite = GameManager.Config.sigils.defaultSprite;
    } else {
      sprite = GameManager.Instance.SigilSprite(sigil);
    }
    Color c = GameManager.Config.sigils.defaultColor;
    if (!String.IsNullOrEmpty(color)) {
      // The stored color has no leading '#', and the HTML color parser needs one, so it is added
      // here.
      ColorUtility.TryParseHtmlString("#" + color, out c);
    }
    sigilImage.sprite = sprite;
    sigilImage.color = c;
  }

  public void OnPointerEnter(PointerEventData eventData) {
    highlight.SetActive(true);
  }

  public void OnPointerExit(PointerEventData eventData) {
    highlight.SetActive(false);
  }

  public void OnClick() {
    AudioManager.PlayAudio("ui_green_big_confirmation_checkbox");
    if (filePath != "") {
      if (isLoad) {
        GameManager.SaveManager.Load(filePath, (result) => {
          ownerLoad.GameLoaded(result);
        });
      }
      else {
        GameManager.SaveManager.Save(filePath, false, false, false);
        ownerSave.GameSaved();
      }
    }
  }

  public void OnDelete() {
    if (isLoad) {
      ownerLoad.EnableHide(false);
    }
    else {
      ownerSave.EnableHide(false);
    }
    string title = Localize.GetText("UI/DeleteSave/Tooltip");
    string message = Localize.GetText("UI/DeleteSave/Confirm");
    message += "\n\n" + _filename;
    GameManager.UIManager.ShowConfirmDialog(title, message,
                                            title, Localize.GetText("UI/Cancel"),
                                            OnConfirmDelete);
  }

  private void OnConfirmDelete(ConfirmDialogResult result) {
    if (isLoad) {
      ownerLoad.EnableHide(true);
    }
    else {
      ownerSave.EnableHide(true);
    }
    if (result != ConfirmDialogResult.Ok) {
      return;
    }
    GameManager.SaveManager.Backend.DeleteSaveFile(filePath);
    if (isLoad) {
      ownerLoad.LoadFileList();
    }
    else {
      ownerSave.LoadFileList();
    }
  }
}
