namespace ObreVan;
public static class StartupManager
{
    public static void Set(bool enabled) => throw new NotImplementedException();
}
