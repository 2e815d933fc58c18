namespace SmartCashBack.Common.Models
{
    /// <summary>
    /// TimeZone holds minutes of offset: 180 gives +03:00. DateTimeOffset throws if the offset
    /// exceeds ±14 hours or conflicts with a Utc or Local DateTime.Kind.
    /// </summary>
    public class Terminal
    {
        public long Id { get; set; }

        /// <summary>
        /// группа касира
        /// </summary>
        public int GroupId { get; set; }
        /// <summary>
        /// id из реального провайдера
        /// </summary>
        public int InternalId { get; set; }
        /// <summary>
        /// Имя видимое в списке используется
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// доп. информация
        /// </summary>
        public string? Info { get; set; }
        /// <summary>
        /// Блокирую обмен. если == null шифровани не требуется
        /// </summary>
        public int? Blocked { get; set; }

        /// <summary>
        /// часовой пояс считать: new DateTimeOffset(DateTime, TimeSpan.FromMinutes(timezonevalue));
        /// </summary>
        public int TimeZone { get; set; }
        /// <summary>
        /// одноразовый ключ. генерируется в срикпте и запоминается тут
        /// </summary>
        public string? SessionKey { get; set; }
        /// <summary>
        ///  Время сессии касира. По умолчанию 15 минут.
        /// </summary>
        public DateTime? SessionKeyExpiration { get; set; }

        /// <summary>
        /// Nullable like SessionKey, so a terminal may hold no keys.
        /// </summary>
        public string? ApiKey { get; set; }
    }
}
