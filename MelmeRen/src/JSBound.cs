namespace MelmeRen
{
    /// <summary>
    /// Values that the web task page hands back to the dialog. It is registered in the page as
    /// "bound": injected scripts write the last click, the scroll offset and the virtual shopper
    /// video into it, and the dialog polls them and keeps the values it has handled in the old...
    /// twins. Script bindings see public properties only, so these are properties.
    /// </summary>
    public class JSBound
    {
        public JSBound()
        {
            virtualShopperVideoId = "UNDEFINED";
            oldVirtualShopperVideoId = "UNDEFINED";
            virtualShopperInnerVideoTime = "UNDEFINED";
            oldVirtualShopperInnerVideoTime = "UNDEFINED";
        }

        public int clickX { get; set; }
        public int clickY { get; set; }
        public int oldClickX { get; set; }
        public int oldClickY { get; set; }

        public int scrollTopValue { get; set; }
        public int oldScrollTopValue { get; set; }

        public string virtualShopperVideoId { get; set; }
        public string oldVirtualShopperVideoId { get; set; }
        public string virtualShopperInnerVideoTime { get; set; }
        public string oldVirtualShopperInnerVideoTime { get; set; }
    }
}
