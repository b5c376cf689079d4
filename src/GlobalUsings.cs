global using McMaster.Extensions.CommandLineUtils;
global using Color = SixLabors.ImageSharp.Color;
