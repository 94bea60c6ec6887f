using System;
using System.Reflection;
using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// Help > About: product name, version, copyright, company and description, all read from
    /// the assembly's attributes.
    /// </summary>
    public partial class AboutBox1 : Form
    {
        public AboutBox1()
        {
            InitializeComponent();
            Assembly assembly = Assembly.GetExecutingAssembly();
            string product = attribute<AssemblyProductAttribute>(assembly, a => a.Product);
            Text = "About " + product;
            labelProductName.Text = product;
            labelVersion.Text = "Version " + assembly.GetName().Version;
            labelCopyright.Text = attribute<AssemblyCopyrightAttribute>(assembly, a => a.Copyright);
            labelCompanyName.Text = attribute<AssemblyCompanyAttribute>(assembly, a => a.Company);
            textBoxDescription.Text = attribute<AssemblyDescriptionAttribute>(assembly, a => a.Description);
        }

        /// <summary>
        /// The value of the assembly's attribute T, or an empty string when it has none.
        /// </summary>
        private static string attribute<T>(Assembly assembly, Func<T, string> value) where T : Attribute
        {
            T a = (T)Attribute.GetCustomAttribute(assembly, typeof(T));
            return a == null ? "" : value(a);
        }
    }
}
