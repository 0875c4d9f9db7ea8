namespace RenmeLix.Reflection;

using System;
using System.Reflection;

public class AssemblyInfo
{
    private readonly Assembly assembly;

    public AssemblyInfo(Assembly assembly)
    {
        if (assembly == null)
        {
            throw new ArgumentNullException(nameof(assembly));
        }

        this.assembly = assembly;
    }

    public string ProductTitle => this.GetAttributeValue<AssemblyTitleAttribute>(a => a.Title, System.IO.Path.GetFileNameWithoutExtension(this.assembly.Location))!;

    public string? Version
    {
        get
        {
            var value = this.assembly.GetName().Version;

            return value?.ToString() ?? "1.0.0.0";
        }
    }

    public string? Description => this.GetAttributeValue<AssemblyDescriptionAttribute>(a => a.Description);

    public string? Product => this.GetAttributeValue<AssemblyProductAttribute>(a => a.Product);

    public string? Copyright => this.GetAttributeValue<AssemblyCopyrightAttribute>(a => a.Copyright);

    public string? Company => this.GetAttributeValue<AssemblyCompanyAttribute>(a => a.Company);

    protected string? GetAttributeValue<TAttr>(Func<TAttr, string?> resolveFunc, string? defaultResult = null)
        where TAttr : Attribute
    {
        var attributes = this.assembly.GetCustomAttributes(typeof(TAttr), false);

        if (attributes.Length > 0)
        {
            return resolveFunc((TAttr)attributes[0]);
        }

        return defaultResult;
    }
}
