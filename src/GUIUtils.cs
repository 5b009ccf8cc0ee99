/*
 * Fills a screen rectangle with a solid colour by tinting a cached white-textured style; it is
 * meant to be called inside OnGUI.
 */
using UnityEngine;

public class GUIUtils
{
    private static GUIStyle _staticRectStyle;

    public static void DrawRect( Rect position, Color color )
    {
        if ( _staticRectStyle == null )
        {
            _staticRectStyle = new GUIStyle();
            _staticRectStyle.normal.background = Texture2D.whiteTexture;
        }
            
        Color savedColor = GUI.color;
        GUI.color = color;
        GUI.Box( position, GUIContent.none, _staticRectStyle );
        // Restoring the colour keeps later controls from being tinted.
        GUI.color = savedColor;
    }
}
