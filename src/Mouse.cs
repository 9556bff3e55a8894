/*
 * Converts the mouse screen position to world space through the main camera, with z forced to 0.
 */
using UnityEngine;

public class Mouse : MonoBehaviour
{
    //Adaptado a leer en coordenadas del mundo
    public static Vector3 GetWorldPosition(){
        Vector3 vector = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        return new Vector3(vector.x, vector.y, 0);
    }
}
