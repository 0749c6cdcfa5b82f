/*
 * Spins a circle every physics step and recolours a label from three colours as the circle's angle
 * enters each 120-degree sector. A separate serializable class holds a login pair. Awake fetches
 * the label's Text before Start sets the first colour.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class panelLoadingControl : MonoBehaviour {
  //Элементы на сцене
  [Tooltip("Окружность")]
  [SerializeField]
  protected GameObject goCircle;
  [Tooltip("Надпись")]
  [SerializeField]
  protected GameObject goLabel;

  Text tLabel;
  //---------------------------------------------------------
  private void Start() {
    tLabel.color = labelColors[selectColor];
    //Инициализируем вращение
    zAngle = -120 * Time.fixedDeltaTime;
  }
  //---------------------------------------------------------
  private Color32[] labelColors = { new Color32(217,36,43,255), 
                                     new Color32(238,154,17,255), 
                                     new Color32(7,58,120,255) };
  /// <summary>
  /// Start overwrites this with a per-step angle based on the fixed timestep.
  /// </summary>
  private float zAngle = 2;
  private int selectColor = 0;
  //---------------------------------------------------------
  private void FixedUpdate() {
    goCircle.transform.Rotate(0f, 0f, zAngle);
    //Получить  угол вращения по сравнению с начальным и проверить на смену цветов
    //цвет каждые 120 градусов, смещение 79 градусов
    float q = goCircle.transform.rotation.eulerAngles.z + 79;
    if(q >= 360)
      q -= 360;
    // The wrapped angle lies in 0..359, so the index is 0, 1 or 2; e.g. z 300 gives q 19 and index
    // 0, while z 100 gives q 179 and index 1.
    int n = (int)q/120;
    if(selectColor != n){
      selectColor = n;
      tLabel.color = labelColors[selectColor];
    }
  }
  //---------------------------------------------------------
  private void Awake() {
    // An unset reference gets an empty placeholder object named after this object.
    if (goCircle == null)
      goCircle = new GameObject() { name = name + ": No goCircle" };

    if (goLabel == null)
      goLabel = new GameObject() { name = name + ": No goLabel" };

    tLabel = goLabel.GetComponent<Text>();
  }
}

[Serializable]
public class SaveData {
  public string login;
  public string passwd;
}
