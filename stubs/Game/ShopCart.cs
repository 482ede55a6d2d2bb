// Stand-in for the ShopCart mod: in a shop its Update calls SpawnCart, which places one copy of
// its inactive "SosoTeam Shop Cart" template beside the extraction point.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace ShopCartMod
{
    public class ShopCartMarker : MonoBehaviour
    {
    }

    public class ShopCartPlugin : MonoBehaviour
    {
        private GameObject _template;
        private GameObject _cart;

        private void Awake()
        {
            _template = new GameObject("SosoTeam Shop Cart");
            _template.AddComponent<ShopCartMarker>();
            _template.AddComponent<PhysGrabCart>();
            _template.AddComponent<PhotonView>();
            _template.AddComponent<BoxCollider>().size = new Vector3(1.2f, 1f, 2f);
            _template.AddComponent<Rigidbody>();
            var model = new GameObject("SHOPPING C.A.R.T. Model");
            model.AddComponent<Renderer>();
            model.transform.SetParent(_template.transform, false);
            _template.SetActive(false);
            DontDestroyOnLoad(_template);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (SemiFunc.RunIsShop()) SpawnCart();
            else _cart = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnCart()
        {
            if (_cart != null || ShopManager.instance == null || ShopManager.instance.extractionPoint == null) return;
            var anchor = ShopManager.instance.extractionPoint;
            _cart = Instantiate(_template, anchor.position + anchor.right * 2f, anchor.rotation);
            _cart.SetActive(true);
        }
    }
}
