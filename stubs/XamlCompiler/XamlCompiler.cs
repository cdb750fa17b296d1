/*
 * Stand-in for the phone's XAML markup compiler: for each .xaml's x:Class, a partial class with a field
 * per x:Name (not in a DataTemplate) and InitializeComponent(), which loads the XAML and sets them.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

[Generator]
public class XamlCompiler : IIncrementalGenerator
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var files = context.AdditionalTextsProvider.Where(f => f.Path.EndsWith(".xaml")).Combine(context.CompilationProvider);
        context.RegisterSourceOutput(files, (output, pair) =>
        {
            XElement root = XElement.Parse(pair.Left.GetText().ToString());
            string cls = (string)root.Attribute(X + "Class");
            string file = Path.GetFileName(pair.Left.Path);
            var named = root.Descendants().Where(e => e.Attribute(X + "Name") != null && !e.Ancestors().Any(a => a.Name.LocalName == "DataTemplate"));
            var code = new StringBuilder("using System.Windows;\nusing System.Windows.Controls;\n");
            foreach (string ns in root.Attributes().Where(a => a.IsNamespaceDeclaration && a.Value.StartsWith("clr-namespace:")).Select(a => a.Value.Substring(14).Split(';')[0]).Distinct())
            {
                code.Append("using " + ns + ";\n");
            }
            code.Append("namespace " + cls.Substring(0, cls.LastIndexOf('.')) + "\n{\n    partial class " + cls.Substring(cls.LastIndexOf('.') + 1) + "\n    {\n");
            foreach (XElement e in named)
            {
                code.Append("        internal " + e.Name.LocalName + " " + e.Attribute(X + "Name").Value + ";\n");
            }
            // The markup compiler's InitializeComponent returns at once when called again after
            // loading. This one has no such guard and loads and fills the XAML again on each call.
            code.Append("        public void InitializeComponent()\n        {\n");
            code.Append("            Application.LoadComponent(this, new System.Uri(\"/" + pair.Right.AssemblyName + ";component/" + file + "\", System.UriKind.Relative));\n");
            foreach (XElement e in named)
            {
                code.Append("            this." + e.Attribute(X + "Name").Value + " = (" + e.Name.LocalName + ")this.FindName(\"" + e.Attribute(X + "Name").Value + "\");\n");
            }
            output.AddSource(file + ".g.cs", code.Append("        }\n    }\n}\n").ToString());
        });
    }
}
