namespace KSCommon.Services
{
    /// <summary>
    /// Обработчик получения прокси веб-сервиса при асинхронном запросе
    /// </summary>
    public delegate void ServiceResivedHandler(ServerGetResult result);
}
