using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;

namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Сервис для работы с ассортиментом блюд и напитков
    /// </summary>
    public interface IAssortmentService
    {
        /// <summary>
        /// Получить продукт по идентификатору (Guid) или по артикулу
        /// </summary>
        IProduct? GetProductByIdentifier(string identifier);

        /// <summary>
        /// Получить продукт по артикулу без учета регистра
        /// </summary>
        IProduct? GetProductByNumber(string number);

        /// <summary>
        /// Получить словарь артикул - идентификатор активных продуктов
        /// </summary>
        Dictionary<string, Guid> GetProductsDictionary();

        /// <summary>
        /// Получить идентификаторы продуктов, входящих в меню секций ресторана текущей кассы
        /// </summary>
        IReadOnlyList<Guid> GetProductIdsByHostRestraunt();
    }
}
