namespace Brarovo.Front.Api.Galvoto.Resources {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс был автоматически создан при помощи StronglyTypedResourceBuilder.
    // на основе файла ресурсов, например "StronglyTypedResourceBuilder".NET.
    // Чтобы добавить или удалить член, измените файл .ResX, а затем 
    // перезапустите ResGen с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class GalvotoLocalResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal GalvotoLocalResources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Brarovo.Front.Api.Galvoto.Resources.GalvotoLocalResources", typeof(GalvotoLocalResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отмена.
        /// </summary>
        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Кодовая страница устройства не поддерживается.
        /// </summary>
        internal static string CodePageNotSupported {
            get {
                return ResourceManager.GetString("CodePageNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cодержит ошибки.
        /// </summary>
        internal static string ConfigFileContainsErrors {
            get {
                return ResourceManager.GetString("ConfigFileContainsErrors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вы уверены\? Количество дополнительных копий не соответствует рекомендуемому..
        /// </summary>
        internal static string ConfirmExtraCopies {
            get {
                return ResourceManager.GetString("ConfirmExtraCopies", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Спасибо за покупку!.
        /// </summary>
        internal static string DefaultAdditionalText {
            get {
                return ResourceManager.GetString("DefaultAdditionalText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка устройства: {0}.
        /// </summary>
        internal static string DeviceOperationError {
            get {
                return ResourceManager.GetString("DeviceOperationError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка: 24 часа истекли на фискальном устройстве..
        /// </summary>
        internal static string Error24HExpired {
            get {
                return ResourceManager.GetString("Error24HExpired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка: Фиделио интеграция не доступна!.
        /// </summary>
        internal static string ErrorNoFidelioIntegration {
            get {
                return ResourceManager.GetString("ErrorNoFidelioIntegration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выбранный Гость.
        /// </summary>
        internal static string GuestNameInfo {
            get {
                return ResourceManager.GetString("GuestNameInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Гость не найден.
        /// </summary>
        internal static string GuestNoFound {
            get {
                return ResourceManager.GetString("GuestNoFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не возможно установить подключение к фискальному принтеру, проверьте настройки фискального оборудования..
        /// </summary>
        internal static string GalvotoConnectionError {
            get {
                return ResourceManager.GetString("GalvotoConnectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Оплата счета.
        /// </summary>
        internal static string GalvotoPaymentName {
            get {
                return ResourceManager.GetString("GalvotoPaymentName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Неправильный формат ответа.
        /// </summary>
        internal static string IncorrectReponse {
            get {
                return ResourceManager.GetString("IncorrectReponse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Очистить.
        /// </summary>
        internal static string InputDialogHint {
            get {
                return ResourceManager.GetString("InputDialogHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проведение оплаты.
        /// </summary>
        internal static string InputDialogTitle {
            get {
                return ResourceManager.GetString("InputDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Недопустимый номер артикула. 999999999999999999 - не предел..
        /// </summary>
        internal static string InvalidArticleNumber {
            get {
                return ResourceManager.GetString("InvalidArticleNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Для процессинга NOT_INDEXED VAT % .
        /// </summary>
        internal static string InvalidVatIndexError {
            get {
                return ResourceManager.GetString("InvalidVatIndexError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проверьте настройки порта.
        /// </summary>
        internal static string NeedToOpenPortError {
            get {
                return ResourceManager.GetString("NeedToOpenPortError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нет.
        /// </summary>
        internal static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нет конфигурационного файла в &quot;{0}&quot;.
        /// </summary>
        internal static string NoConfigFileFound {
            get {
                return ResourceManager.GetString("NoConfigFileFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Нет подключенных плагинов.
        /// </summary>
        internal static string NoPlugin {
            get {
                return ResourceManager.GetString("NoPlugin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Блюда с ставкой НДС {0}  в текущем заказе не облагается налогом. Но этот вид оплаты предполагает облагаемость. 
        ///.
        /// </summary>
        internal static string NoTaxableVatRate {
            get {
                return ResourceManager.GetString("NoTaxableVatRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Блюда с ставкой НДС {0} в текущем заказе не облагается налогом. Ставка не привязана не облагается налогом..
        /// </summary>
        internal static string NoTaxableVatRateNotConfiguredFormat {
            get {
                return ResourceManager.GetString("NoTaxableVatRateNotConfiguredFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Операция была отменена..
        /// </summary>
        internal static string OperationCancelled {
            get {
                return ResourceManager.GetString("OperationCancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Тип заказа не найден.
        /// </summary>
        internal static string OrderTypeNotFoundError {
            get {
                return ResourceManager.GetString("OrderTypeNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вы не указали тип оплаты.
        /// </summary>
        internal static string PaymentInfoMissingError {
            get {
                return ResourceManager.GetString("PaymentInfoMissingError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Безналичный тип не найден: {0}.
        /// </summary>
        internal static string PaymentNotFoundError {
            get {
                return ResourceManager.GetString("PaymentNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка подключения к COM порту.
        /// </summary>
        internal static string PortConnectError {
            get {
                return ResourceManager.GetString("PortConnectError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка при чтении с порта.
        /// </summary>
        internal static string PortReadError {
            get {
                return ResourceManager.GetString("PortReadError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка записи в порт.
        /// </summary>
        internal static string PortWriteError {
            get {
                return ResourceManager.GetString("PortWriteError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Только целочисленные значения количеств / веса поддерживаются для данной фискальной системы. Ошибка округления: {0}.
        /// </summary>
        internal static string PrecisionNotSupported {
            get {
                return ResourceManager.GetString("PrecisionNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать дополнительных копий: {0}.
        /// </summary>
        internal static string PrintChequeCopy {
            get {
                return ResourceManager.GetString("PrintChequeCopy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать дополнительных копий.
        /// </summary>
        internal static string PrintChequeCopyError {
            get {
                return ResourceManager.GetString("PrintChequeCopyError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать дополнительных копий {0}: {1}.
        /// </summary>
        internal static string PrintChequeCopyErrorFormat {
            get {
                return ResourceManager.GetString("PrintChequeCopyErrorFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать дополнительных копий выполнено.
        /// </summary>
        internal static string PrintChequeCopySuccess {
            get {
                return ResourceManager.GetString("PrintChequeCopySuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не возможно найти домашний каталог GALVOTOJournals: {0}.
        /// </summary>
        internal static string ResolvingAddressError {
            get {
                return ResourceManager.GetString("ResolvingAddressError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Номер комнаты.
        /// </summary>
        internal static string RoomNumber {
            get {
                return ResourceManager.GetString("RoomNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Порт не соединен.
        /// </summary>
        internal static string RoomNumberInfo {
            get {
                return ResourceManager.GetString("RoomNumberInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Секция вне диапазона {0},только 0-99 возможны.
        /// </summary>
        internal static string SectionOutOfRangeError {
            get {
                return ResourceManager.GetString("SectionOutOfRangeError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выбрать гостя;.
        /// </summary>
        internal static string SelectGuestName {
            get {
                return ResourceManager.GetString("SelectGuestName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Конфигурационный файл поврежден. Сбрасываем к настройкам по умолчанию..
        /// </summary>
        internal static string SettingsCorruptedWarning {
            get {
                return ResourceManager.GetString("SettingsCorruptedWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Настройки плагина фискализации RKSv.
        /// </summary>
        internal static string SettingsDialogTitle {
            get {
                return ResourceManager.GetString("SettingsDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Конфигурационный файл содержит неправильные значения. Сбрасываем к настройкам по умолчанию..
        /// </summary>
        internal static string SettingsInvalidWarning {
            get {
                return ResourceManager.GetString("SettingsInvalidWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Описание позиции фискального чека не длинее 26 символов. Если будет введено больше, то часть текста будет потеряна.
        /// </summary>
        internal static string ShortCheckItemName {
            get {
                return ResourceManager.GetString("ShortCheckItemName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Налог {0} [{1}].
        /// </summary>
        internal static string TaxName {
            get {
                return ResourceManager.GetString("TaxName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Данный VAT ({0}) не поддерживается вашим фискальным устройством..
        /// </summary>
        internal static string UnknownVatRateError {
            get {
                return ResourceManager.GetString("UnknownVatRateError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на НДС не найден .
        /// </summary>
        internal static string VatNotFound {
            get {
                return ResourceManager.GetString("VatNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Да.
        /// </summary>
        internal static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
