// Stand-in for FreeDraw's UIDrawable (drawing asset): on the board image it takes the image's sprite
// and texture on Awake, and while the left button is held over the image it paints a small dark dot.
// Screen pixels are image pixels, counted from the image object's position.
using UnityEngine;
using UnityEngine.UI;

namespace FreeDraw
{
    public class UIDrawable : MonoBehaviour
    {
        public static UIDrawable drawable;
        public Sprite drawable_sprite;
        public Texture2D drawable_texture;
        public bool is_image_focused;

        void Awake()
        {
            drawable = this;
            drawable_sprite = GetComponent<Image>().sprite;
            drawable_texture = drawable_sprite.texture;
        }

        void Update()
        {
            int x = (int)(Input.mousePosition.x - transform.position.x), y = (int)(Input.mousePosition.y - transform.position.y);
            is_image_focused = x >= 0 && y >= 0 && x < drawable_texture.width && y < drawable_texture.height;
            if (!is_image_focused || !Input.GetMouseButton(0)) return;
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    if (x + dx >= 0 && y + dy >= 0 && x + dx < drawable_texture.width && y + dy < drawable_texture.height)
                        for (int c = 0; c < 3; c++)
                            drawable_texture.pixels[((y + dy) * drawable_texture.width + x + dx) * 4 + c] = 0;
        }

        public void ResetCanvas()
        {
            for (int i = 0; i < drawable_texture.pixels.Length; i++) drawable_texture.pixels[i] = 255;
        }
    }
}
