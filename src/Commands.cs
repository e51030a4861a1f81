namespace OBNERO
{
    /// <summary>
    /// Every code is written out explicitly, so reordering members leaves the numbers unchanged. A
    /// new command takes the next free code, 18.
    /// </summary>
    enum commands : int
    {
        CMD_GET_INFO = 0,             //Запрос информации о модуле
        CMD_SET_PROG = 1,             //Команда выбора прошивки
        CMD_SET_NET_ADDR = 2,         //Команда установки сетевого адреса модуля
        CMD_UPDATE_FW = 3,            //Команда обновления прошивки с хоста
        CMD_GET_DATA = 4,             //Запрос принятых и посланных кадров CAN сети
        CMD_SET_MODES = 5,            //Команда установки режимов модуля
        CMD_SET_PRODUCT_DATE = 6,     //Установка даты производства
        CMD_RESTART = 7,              //Команда рестарт
        CMD_GET_PROG = 8,              //Запрос информации о прошивках
        CMD_CHANGE_SPEED = 9,          // Команда смены скорости CAN сети
        CMD_UPDATE_BCS_START = 10,     //Команда старта обновления внешнего блока
        CMD_UPDATE_BCS_DATA = 11,      //Команда обновления внешнего блока
        CMD_TEST_BUS = 12,             //Команда тестирования CAN сети
        CMD_GET_BLE_PARAM = 13,        //Запрос информации о bluetooth
        CMD_SET_BLE_PARAM = 14,        //Команда записи информации о bluetooth
        CMD_GET_MAC = 15,              //Команда запроса MAC адреса
        CMD_DTM_GET_INFO = 16,         // Запрос информации о конфигурирование
        CMD_DTM_SET_PROG = 17,
    }
}
