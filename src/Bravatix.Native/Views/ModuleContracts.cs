namespace Bravatix.Native.Views;

/// <summary>A module that reloads its data when the header's refresh button is pressed.</summary>
public interface IRefreshableModule
{
    void RefreshFromHeader();
}

/// <summary>A module that handles the header's close button itself instead of going home.</summary>
public interface IClosableModule
{
    void CloseFromHeader();
}
