/*
 * Shows damage text that turns to face the main camera, drifts upward, fades and then destroys
 * itself. LateUpdate does the work each frame using unscaled time, so it keeps running while the
 * game is paused. Apply sets the same alpha on the front text and on every outline copy behind it.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace MobStatsUI
{
    public class BigDamageFloat : MonoBehaviour
    {
        public TextMeshPro front;
        public List<TextMeshPro> backs = new List<TextMeshPro>();
        public float life = 1f;
        public Color face = Color.white, outline = Color.black;
        private float t;

        public void Apply(float a)
        {
            if (front) { var c = face; c.a = a; front.color = c; }
            for (int i = 0; i < backs.Count; i++)
                if (backs[i]) { var c = outline; c.a = a; backs[i].color = c; }
        }

        private void LateUpdate()
        {
            t += Time.unscaledDeltaTime;

            var cam = Camera.main;
            if (cam)
            {
                transform.rotation = cam.transform.rotation;
                float d = Vector3.Distance(cam.transform.position, transform.position);
                // The scale grows with distance so the text reads at a steady size: at 20 units,
                // 20 × 0.12 = 2.4, kept within 0.4 to 6.
                transform.localScale = Vector3.one * Mathf.Clamp(d * 0.12f, 0.4f, 6f);
            }

            transform.position += Vector3.up * (1.2f * Time.unscaledDeltaTime);
            // Alpha stays 1 until the last half of life, then falls in a line: with life 1 and t
            // 0.75, 0.25 / 0.5 = 0.5. The 0.05 floor prevents a divide by zero when life is 0.
            Apply(Mathf.Clamp01((life - t) / Mathf.Max(0.05f, life * 0.5f)));
            if (t > life) Destroy(gameObject);
        }
    }
}
