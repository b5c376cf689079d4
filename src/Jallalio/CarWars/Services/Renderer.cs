using Jallalio.CarWars.Cards;

namespace Jallalio.CarWars.Services;

public class Renderer
{
    public void Render(CarConstruction cc, bool detail, TechDisplay techDisplay, bool code, bool label, Color? background, string path) => throw new NotImplementedException();
    public void RenderBinderBuild(CarConstruction cc, bool detail, TechDisplay techDisplay, bool label, Color? background, string path) => throw new NotImplementedException();
}
