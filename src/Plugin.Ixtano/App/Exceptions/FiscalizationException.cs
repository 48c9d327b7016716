/*
 * Raised when a product lacks nomenclature data needed for a fiscal receipt. It carries the
 * product so callers can name it.
 */
using System;
using Resto.Front.Api.Data.Common;

namespace Plugin.Ixtano.App.Exceptions
{
    /// <summary>
    /// Нет данных для фискализации товара
    /// </summary>
    public class FiscalizationException : Exception
    {
        public FiscalizationException(string message, IProduct product) : base(message) => Product = product;

        public IProduct Product { get; }
    }
}
