using System.Reflection;
using McMaster.Extensions.CommandLineUtils.Conventions;

namespace Jallalio.CarWars;

/// <summary>
/// Binds the [Option] attributes as the package's own convention does, but without its check that
/// refuses two options whose names differ only in case: the package parses options
/// case-sensitively, and dashboard's -l and -L, sim's -b and -B are different options.
/// </summary>
internal sealed class CaseSensitiveOptionConvention : OptionAttributeConvention
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private static readonly MethodInfo Names = typeof(OptionAttributeConvention).GetMethod("GetOptionNames", Private)!;
    private static readonly MethodInfo Create = typeof(OptionAttributeConvention).GetMethod("CreateOptionFromMetadata", Private)!;
    private static readonly MethodInfo Bind = typeof(OptionAttributeConvention).GetMethod("AddOptionFromMetadata", Private)!;

    public override void Apply(ConventionContext context)
    {
        foreach (var option in context.MetadataProvider?.Options ?? [])
        {
            var (template, _, _) = ((string, string?, string?))Names.Invoke(null, [option])!;
            Bind.Invoke(this, [context, Create.Invoke(null, [context.Application, option, template]), option]);
        }
    }
}
