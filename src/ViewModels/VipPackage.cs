/*
 * Holds one purchasable membership package for binding: its name, prices, discount label and image
 * paths. Each property except Id raises PropertyChanged through SetProperty when its value
 * actually changes. The values are filled in by whatever creates the package, and the prices are
 * not checked here.
 */
using Prism.Mvvm;

namespace GifClient.ViewModels
{
    public class VipPackage : BindableBase
    {
        /// <summary>
        /// A plain auto-property, so changing Id after binding notifies no one.
        /// </summary>
        public int Id { get; set; }
        private string name;
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }
        private double price;
        public double Price
        {
            get=>price;
            set=>SetProperty(ref price, value);
        }
        private string abgimg;
        public string Abgimg
        {
            get=>abgimg;
            set=>SetProperty(ref abgimg, value);
        }
        private string bgimg;
        public string Bgimg
        {
            get=>bgimg; 
            set=>SetProperty(ref bgimg, value);
        }
        private string icon;
        public string Icon
        {
            get=>icon; 
            set=>SetProperty(ref icon, value);
        }
        private double originalPrice;
        public double OriginalPrice
        {
            get => originalPrice;
            set => SetProperty(ref originalPrice, value);
        }
        private double savemoney;

        /// <summary>
        /// Savings amount as set by the creator; nothing here relates it to Price or OriginalPrice.
        /// </summary>
        public double Savemoney
        {
            get => savemoney;
            set => SetProperty(ref savemoney, value);
        }
        private string discount;

        public string Discount
        {
            get => discount;
            set => SetProperty(ref discount, value);
        }
    }
}
