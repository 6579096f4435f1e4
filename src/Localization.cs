/*
 * Translates English UI strings and a few symbolic ids into the app's display language through
 * string extension methods. The display language is worked out once from the current culture and
 * cached. It then picks a table from a nested dictionary keyed either by language or by language
 * plus "#" plus a context name. The context overload looks in its context table and, only when
 * that whole table is absent, drops to the plain overload, which reads the language table and
 * otherwise returns the input unchanged. No method changes the tables, so after start-up the only
 * shared mutable state is the cached language.
 */
using System.Collections.Generic;

using TORVITRO;

/// <summary>
/// Being static and non-generic is what lets both T overloads be called as extension methods, e.g.
/// "Cancel".T().
/// </summary>
public static class Localization
{
    /// <summary>
    /// Lock object used only by the Language getter, to serialize the first computation of
    /// language.
    /// </summary>
    private static object _sync = new object();
    /// <summary>
    /// Cached language code, where null means not yet computed. Only the Language getter assigns
    /// it, and only to "ru" or "en", so once set it stays fixed for the life of the process even if
    /// the current culture changes later.
    /// </summary>
    private static string language = null;

    /// <summary>
    /// Two-letter code that selects the translation table, computed on first read. Every value it
    /// can return has a table of its own in translations.
    /// </summary>
    public static string Language
    {
        get
        {
            // The unlocked first check keeps later reads off the lock once the value is cached.
            if (null == language)
            {
                lock (_sync)
                {
                    // Second check inside the lock: another thread may have set language while
                    // this one waited, and this check makes sure the culture is read and traced
                    // only once.
                    if (null == language)
                    {
                        // The culture Name is a tag such as "uk-UA"; lowercasing it lets the
                        // prefix tests below match whatever the casing of the tag.
                        var name = System.Globalization.CultureInfo.CurrentCulture.Name.ToLower();
                        // Russian, Belarusian and Ukrainian culture tags all map to the Russian
                        // table. For example, "be-BY" becomes "be-by" and yields "ru", while
                        // "de-DE" or "en-US" fall through to "en".
                        if (name.StartsWith("ru") || name.StartsWith("be") || name.StartsWith("uk"))
                        {
                            language = "ru";
                        }
                        else
                        {
                            language = "en";
                        }
                        // Reports the chosen code once, at the moment it becomes fixed.
                        GGDebug.Trace("Localization.Language = " + language);
                    }
                }
            }
            return language;
        }
    }

    /// <summary>
    /// The outer key is a language code or "code#context". The inner key is the source string,
    /// usually the English text itself, and the value is what gets shown. The "en" table only
    /// overrides keys whose display differs from the key, such as symbolic ids like
    /// "SERVER_NOT_FOUND" or "Back" gaining a prefix. The initializer calls Add, so a key repeated
    /// inside one inner dictionary throws during type initialization and makes every use of
    /// Localization fail. The same key in different inner dictionaries, like "sec", is allowed and
    /// may translate differently.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>() {
        {
            "ru", new Dictionary<string, string>() {
                { "New vesrion avaliable", "Доступна новая версия" },
                { "Update", "Обновить" },
                { "The new version", "Новая версия" },
                { "is avaliable.", "доступна." },
                { "%CURRENT LANGUAGE%", "Русский" },
                { "Absence", "Отсутствие" },
                { "Access is limited", "Доступ ограничен" },
                { "Account Info", "Информация об аккаунте" },
                { "Account", "Аккаунт" },
                { "Accounts", "Аккаунты" },
                { "Add Account", "Добавить аккаунт" },
				{ "Add Demo Server", "Добавить демонстрационный сервер" },
                { "Add Existing Account", "Добавить существующий аккаунт" },
                { "Add New Account", "Добавить новый аккаунт" },
                { "Add Server", "Добавить сервер" },
                { "Add", "Добавить" },
                { "All Events", "Все события" },
                { "Arm", "Поставить на охрану" },
                { "Armed", "На охране" },
                { "Armed at {0}", "На охране с {0}" },
                { "Authorization error", "Ошибка авторизации" },
                { "Are you sure you want to delete the server", "Вы уверены, что хотите удалить сервер" },
                { "Are you sure you want to sign out", "Вы уверены, что хотите выйти" },
                { "Application security", "Безопасность приложения"},
				{ "Back", "‹ Назад" },
                { "Call:", "Позвонить:" },
                { "Call", "Позвонить" },
                { "Cam: {0}", "Кам: {0}" },
                { "Change Password", "Изменить пароль" },
				{ "Change emergency number", "Изменить тревожный номер" },
                { "Confirm New Password", "Подтверждение нового пароля" },
                { "Connecting...", "Подключение..." },
                { "Current Password", "Текущий пароль" },
                { "Current Time", "Текущее время" },
                { "Cancel", "Отменить" },
                { "Confirm your PIN", "Подтвердите PIN-код" },
                { "Choose your PIN", "Введите PIN-код" },
                { "Enter your PIN", "Введите PIN-код" },
                { "Detection", "Обнаружение" },
                { "Delete", "Удалить" },
                { "Disabled", "Выключено" },
                { "Disable", "Выключить" },
                { "Disarm", "Снять с охраны" },
                { "Disarmed", "Без охраны" },
                { "Disarmed at {0}", "Без охраны с {0}" },
                { "Disconnect from server", "Отсоединиться от сервера" },
                { "Disconnect", "Отсоединить" },
                { "days ago", "дней назад" },
                { "day ago", "день назад" },
                { "Delete server", "Удалить сервер" },
                { "Done", "Готово" },
                { "Default number:", "Номер по умолчанию:" },
                { "Edit", "Редактировать" },
				{ "Emergency number", "Тревожный номер" },
                { "Enabled", "Включено" },
                { "Email or phone number", "Электронный адрес или телефон" },
				{ "Enter number", "Введите номер" },
                { "Enter username", "Введите имя пользователя" },
                { "Enter server", "Введите адрес сервера" },
                { "Enter Password Confirm", "Введите подтвеждение пароля" },
                { "Enter password", "Введите пароль" },
                { "Enter Passcode", "Введите пароль" },
                { "Error of playing video", "Видео недоступно" },
                { "Events", "События" },
                { "Event search", "Поиск событий" },
                { "Event loading failed", "Ошибка загрузки события" },
                { "Filter", "Фильтр" },
                { "hours ago", "часов назад" },
                { "hour ago", "час назад" },
                { "Hide Disabled", "Спрятать недоступные" },
                { "Internet connection error", "Ошибка интернет соединения" },
                { "LIVE", "СЕЙЧАС" },
                { "Live Video", "Живое видео" },
                { "Loading", "Загрузка" },
                { "Load failed", "Ошибка загрузки" },
                { "Map", "Карта" },
                { "Mark All As Viewed", "Отметить все как просмотренные" },
                { "MORE", "ЕЩЁ" },
                { "minutes ago", "минут назад" },
                { "minute ago", "минута назад" },
                { "New Password", "Новый пароль" },
                { "NEW", "Новое" },
                { "No events", "Нет событий" },
                { "No plans", "Нет планов" },
                { "NEXT", "СЛЕД" },
                { "Next page", "Следующая страница" },
                { "now", "сейчас" },
                { "No camera found", "Камера не найдена" },
                { "No", "Нет" },
                { "Other", "Другое" },
                { "Open", "Открыть" },
                { "Old and new passwords are identical", "Старый и новый пароли идентичны" },
                { "Offline", "Оффлайн" },
                { "Organizations not found", "Организации не заданы" },
                { "Operation complete", "Операция завершена" },
                { "Operation failed", "Сбой операции" },
                { "Password Confirm", "Подтверждение пароля" },
                { "Password", "Пароль" },
                { "Passwords do not match", "Пароли не совпадают" },
                { "Plans", "Планы" },
                { "Push-Notifications", "Push-Уведомления" },
                { "Push-Notifications are disabled", "Push-Уведомления выключены" },
                { "Push on", "Включить уведомления" },
                { "Push off", "Выключить уведомления" },
                { "PREV", "ПРЕД" },
                { "Previous page", "Предыдущая страница" },
                { "Places not found", "Места не заданы" },
                { "Refresh Events", "Обновить события" },
                { "Resolution", "Разрешение" },
                { "Retry", "Повторить" },
                { "Save", "Сохранить" },
                { "Save frame to gallery", "Сохранить кадр в галерею" },
                { "Search", "Поиск" },
                { "Select from Contacts", "Выбрать из контактов" },
                { "Server already added", "Сервер уже добавлен" },
                { "Server error occuried!", "Произошла серверная ошибка!" },
                { "Select A Date", "Выберите дату" },
                { "Sent from VA Mobile", "Отправлено с VA Mobile" },
                { "Server", "Сервер" },
                { "Server not available", "Сервер недоступен" },
                { "SERVER_NOT_FOUND", "Ошибка подключения к серверу. Проверьте адрес сервера или интернет соединение." },
                { "Servers", "Серверы" },
                { "Settings", "Настройки" },
                { "Share", "Поделиться" },
                { "Share frame", "Поделиться кадром" },
                { "Share link", "Поделиться ссылкой" },
                { "Share snapshot", "Поделиться снимком" },
                { "Share by email", "Поделиться по почте" },
                { "Sort by date", "Сортировать по дате" },
                { "Sort by source", "Сортировать по источнику" },
                { "sec", "c" },
                { "Show Disabled", "Показать недоступные" },
                { "Show on the map", "Показать на карте" },
                { "Screen lock", "Блокировка экрана" },
                { "Sign in", "Войти" },
                { "SIGN_IN", "Выполнить вход" } ,
                { "Sign out", "Выйти" },
                { "Sign out of", "Выйти из" },
                { "The old password you entered is incorrect", "Введен неправильный старый пароль" },
                { "The password you entered is incorrect", "Введен неправильный пароль" },
                { "Today", "Сегодня" },
                { "Unknown error", "Неизвестная ошибка" },
                { "Unlink Account", "Отсоединить аккаунт" },
                { "Unlink Server", "Отсоединиться от сервера" },
                { "Unknown action", "Неизвестное действие" },
                { "Update Password", "Обновить пароль" },
                { "Username", "Имя пользователя" },
                { "USERNAME_AND_PASSWORD_ARE_INCORRECT", "Ошибка авторизации. Проверьте имя пользователя и пароль." },
                { "Use hardware decoder", "Использовать аппаратный декодер" },
                { "Use best resolution by default", "Использовать лучшее разрешение по умолчанию" },
                { "Video", "Видео" },
                { "Yesterday", "Вчера" },
                { "Yes", "Да" },
                { "Wrong format of the server address", "Неверный формат адреса сервера" },
                { "Would you like to try re-entering your password?", "Вы хотите, ввести свой пароль?" },
                { "'Do Not Disturb' enabled to", "'Не беспокоить' включено до" },
                { "'Do Not Disturb' disabled", "'Не беспокоить' выключено" },
                { "Do Not Disturb", "Не беспокоить" },
                { "15 minutes", "15 минут" },
                { "1 hour", "1 час" },
                { "2 hours", "2 часа" },
				{ "No data available yet.\nAdd a server and log in to start working.", "Данные пока отсутствуют.\nДобавьте сервер и войдите в аккаунт, чтобы начать работу." },
				{ "Access to gallery", "Доступ к фото" },
				{ "The app requires access to photos to save images. Please grant access in the settings.", "Приложению требуется доступ к фото для сохранения изображений. Разрешите доступ в настройках." },
				{ "Open settings", "Открыть настройки" },
                { "No nearby cameras", "Нет камер поблизости" },
            }
        },
        {
            "en", new Dictionary<string, string>() {
                { "%CURRENT LANGUAGE%", "English" },
				{ "Back", "‹ Back" },
                { "Error of playing video", "No video" },
                { "SERVER_NOT_FOUND", "Error connecting to server. Check the server address or Internet connection." },
                { "sec", "s" },
                { "SIGN_IN", "Sign in" },
                { "USERNAME_AND_PASSWORD_ARE_INCORRECT", "Authorization error. Check the user name and password." },
            }
        },
        {
            "en#filter", new Dictionary<string, string>() {
                { "AllTypes_footer_message", "Search is performed by Objects, Faces, License plates, Behavior, Tampering" },
                { "Faces_footer_message", "Search is performed by Face detected and No face detected." }
            }
        },
        {
            "ru#filter", new Dictionary<string, string>() {
                { "", "" }, //fake
                { "Search", "Поиск" },
                { "Reset", "Сбросить" },
                { "Apply", "Применить" },
                { "Calendar", "Календарь" },
                { "Types", "Типы" },
                { "Start time", "Время начала" },
                { "End time", "Время конца" },
                { "h", "ч" },
                { "min", "мин" },
                { "sec", "сек" },


                { "Event filter", "Фильтр событий" },
                { "Time interval", "Временной интервал" },
                { "Entire archive", "Весь архив" },
                { "Last week", "Последняя неделя" },
                { "Last 24 hours", "Последних 24 часа" },
                { "Search type", "Тип поиска" },
                { "Access types", "Типы доступа" },
                { "Audio detector types", "Типы аудиодетектора" },
                { "Video detector types", "Типы видеодетектора" },
                { "Object types", "Типы объектов" },
                { "Tampering types", "Типы качества" },
                { "External sensor types", "Типы других датчиков" },

                { "All types", "Все типы" },
                { "Motion", "Движение" },
                { "Payment system", "Платежная система" },
                { "Access control", "Контроль доступа" },
                { "Faces", "Лица" },
                { "License plates", "Номерные знаки" },
                { "Video detectors", "Видеодетекторы" },
                { "Audio detectors", "Аудиодетекторы" },
                { "Tampering", "Контроль качества" },
                { "External sensors", "Другие датчики" },
                { "User events", "Пользовательские события" },
                { "Search in region", "Поиск по региону" },
                { "Photo", "Фото" },
                { "Lists", "Списки" },
                { "Features", "Признаки" },
                { "No face detected", "Лицо не обнаружено" },
                { "No plate detected", "Номер не обнаружен" },


                { "AllTypes_footer_message", "Поиск осуществляется по: Объекты, Лица, Номерные знаки, Поведения, Аудиособытия, Контроль качества" },
                { "Faces_footer_message", "Поиск осуществляется по событиям: Лицо обнаружено, Лицо распознано" },

                { "Sorting", "Сортировка" },
                { "By similarity in descending order", "По убыванию схожести" },
                { "By time in descending order", "По убыванию времени" },
                { "By time in ascending order", "По возрастанию времени" },
                { "Countries", "Страны" },
                { "Similarity", "Степень схожести" },
                { "Priority", "Приоритет" },
                { "Critical", "Критический" },
                { "High", "Высокий" },
                { "Elevated", "Повышенный" },
                { "Normal", "Нормальный" },
                { "Human", "Человек" },
                { "Vehicle", "Машина" },
                { "Unknown", "Неопознанный" },
                { "Answer", "Ответ" },
                { "All", "Все" },
                { "Processed", "Обработанные" },
                { "Not processed", "Не обработанные" },
                { "Alarm", "Тревоги" },
                { "Dismiss", "Отбои" },
                { "Object", "Объект" },
                { "Face", "Лицо" },
                { "Type", "Тип" },
            }
        }
    };

	/// <summary>
	/// Translates self using the table for the current language and the given context; e.g.
	/// "Reset".T("filter") in Russian reads "ru#filter" and gives "Сбросить". A key missing from an
	/// existing context table comes back as is, without consulting the plain language table. So in
	/// English "Reset".T("filter") yields "Reset", because "en#filter" exists but has no such
	/// entry.
	/// </summary>
	public static string T(this string self, string context)
    {
        // Builds the context table name; e.g. "ru" and "filter" give "ru#filter".
        var tableKey = Language + "#" + context;
		// No table exists for this language and context, so the miss is traced with the string and
		// table name, and lookup falls back to the plain per-language table. A context such as
		// "map" therefore still gets the "ru" table's translations.
		if (!translations.ContainsKey(tableKey))
		{
			GGDebug.Trace(GGUtils.F("LOCALIZATION NOT FOUND: {1} {{ \"{0}\", \"{0}\" }},", self, tableKey));
            // Delegates to the single-argument overload, which takes no context and never calls
            // back into this one, so no loop can form.
            return T(self);
        }

        var table = translations[tableKey];
		// A hit in the context table wins even when the plain language table has a different
		// value. In Russian, "sec" gives "сек" through the "filter" context but "c" through
		// T(self).
		if (table.ContainsKey(self))
		{
			return table[self];
		}
        else
        {
			// Unlike the missing-table case, a missing key is traced and returned untranslated,
			// and the plain language table is not tried.
			GGDebug.Trace(GGUtils.F("LOCALIZATION NOT FOUND: {1} {{ \"{0}\", \"{0}\" }},", self, tableKey));
			return self;
        }
	}

	/// <summary>
	/// Translates self with only the current language's table; e.g. "Cancel" gives "Отменить" in
	/// Russian. In English most keys are absent from the "en" table and come back unchanged, so the
	/// English source text also serves as the display text.
	/// </summary>
	public static string T(this string self)
    {
        // Picks the language table, falling back to "en" when Language has no entry. Because
        // Language is limited to "ru" or "en" and both are present, the fallback only matters if
        // that set grows. Reading Language here may trigger its one-time culture detection.
        var table = translations.ContainsKey(Language) ? translations[Language] : translations["en"];
        // Dictionary.ContainsKey throws ArgumentNullException for a null key, so a null self makes
        // this overload, and the context one, throw rather than return null.
        if (table.ContainsKey(self))
        {
			return table[self];
        }
        else
        {
			// Unknown keys are returned as is, and unlike the context overload no trace is written
			// for the miss.
			return self;
		}
    }
}
