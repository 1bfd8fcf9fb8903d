namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Сервис общих констант плагина
    /// </summary>
    public interface IGeneralConstantsService
    {
    }
}
