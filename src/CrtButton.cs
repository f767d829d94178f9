using System;
using UnityEngine;

namespace TruckHelmetCams
{
    /// <summary>
    /// A pressable button on the CRT monitor: a left click while the local player aims at it from
    /// within reach calls OnPressed once.
    /// </summary>
    internal class CrtButton : MonoBehaviour
    {
        private const float Reach = 2.5f;

        public Action OnPressed;

        private void Update()
        {
            if (!Input.GetMouseButtonDown(0)) return;
            Camera mainCam = GameDirector.instance?.MainCamera ?? Camera.main;
            if (mainCam == null) return;

            // The buttons sit inside the chassis' collider, so this button's own collider is
            // looked for among all hits rather than the first one.
            Collider own = GetComponent<Collider>();
            foreach (RaycastHit hit in Physics.RaycastAll(mainCam.transform.position, mainCam.transform.forward, Reach))
            {
                if (hit.collider != null && hit.collider == own)
                {
                    OnPressed?.Invoke();
                    return;
                }
            }
        }
    }
}
