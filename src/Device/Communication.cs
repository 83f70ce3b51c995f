using System;
using System.IO.Ports;

namespace Brarovo.Front.Api.Galvoto.Device
{
    /// <summary>
    /// Описывает пакет с полями для GALVOTO протокола
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GalvotoPacketAttribute : Attribute
    {
        // имя команды, которое выполняется фискальным устройством
        public string Command;
        // разделитель полей на уровне пакета
        public char FieldDelimiter;

        // добавлять ли символ завершения команды после последнего поля или нет
        public bool AppendDelimiterToLast;

        // добавлять ли символ окончания транзакции (ComDirect.COM_EOT)
        public bool AddEot;
    }

    /// <summary>
    /// Описывает поле пакета для GALVOTO протокола
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GalvotoFieldAttribute : Attribute
    {
        // внутреннее имя поля
        public string InternalName;
        // позиция поля в его суперструктуре
        public int Index;
        // точность (количество символов после запятой)
        public int Precision;
        // значение поля для каждого запроса, запросы, в которых в приходящем ответе будет другое значение,
        // не будут распознаны
        public string FixedValue;
        // значение, которое будет присвоено в случае, если ответ распознать пакет не удалось
        // значение геттера GalvotoPacket.Status определяет, было ли ошибка при распознавании поля
        public string DefaultValueOnError;
        // будет производиться ли конвертация hex в string в данном поле
        public bool IsHex;
        // количество символов в поле, максимальное количество, если значение поля не фиксированное
        public int FixedLength;
        // максимальная длина поля
        public int MaxLength;
        // бросать ли при парсинге пакетов исключение в случае, если значение превышает максимально допустимое
        public bool ThrowIfOutOfRange;
    }
}
