using Northwoods.Go;
using System;
using System.ComponentModel;

namespace AppNs
{
    /// <summary>
    /// Универсальная связь с КТЭ
    /// </summary>
    public interface ILink : IGoLink
    {
        /// <summary>
        /// Номинальное напряжение данной связи
        /// </summary>
        [Browsable(false)]
        int VoltageInVolts { get; set; }
    }

    /// <summary>
    /// Узел схемы, включая универсальный (ячейка, пересечение, соеденение)
    /// </summary>
    public interface INode : IGoNode
    {
        /// <summary>
        /// Проверка принадлежности только к одному напряжению
        /// </summary>
        bool IsSingleVoltage { get; }
        /// <summary>
        /// Номинальное напряжение данного узла
        /// </summary>
        int VoltageInVolts { get; set; }
    }

    /// <summary>
    /// The two flags are independent; a node can be highlit and marked at the same time.
    /// </summary>
    public interface INodeDecoration
    {
        bool Highlit { get; set; }
        bool Marked { get; set; }
    }

    /// <summary>
    /// Интерфейс порта для схемы (figure)
    /// </summary>
    public interface INodePort : IGoPort
    {
        /// <summary>
        /// Ссылка на узел (node) хранящий порт
        /// </summary>
        INode Node { get; }

        /// <summary>
        /// Voltages here are whole volts held in int, e.g. 110 kV is 110000.
        /// </summary>
        int GetVoltageInVolts();
    }

    public interface IPortAware
    {
        GoPort Port { get; }
    }

    /// <summary>
    /// Псевдоним для "id" and "name" двух различных типов объектов
    /// </summary>
    public interface IIdNameAware
    {
        /// <summary>
        /// Lets objects of different types be listed through one shared id and name pair.
        /// </summary>
        int Id { get; }
        string Name { get; }
    }

    /// <summary>
    /// Интерфейс для объекта отображения КТЭ (связи, узлы)
    /// </summary>
    public interface IServerModelItem
    {
        /// <summary>
        /// Тип связанного объекта данных
        /// </summary>
        int ItemType { get; }

        /// <summary>
        /// Идентификатор связанного объекта данных
        /// </summary>
        int ItemId { get; }

        /// <summary>
        /// Проверка связки с данными
        /// </summary>
        bool IsValid();

        string[] GetProperties();

        string GetPortAlias(IGoPort port);

        Io.TobDto ToTobDto();
    }

    public interface IViewObject
    {
        void RefreshView();
    }

    public interface IHasConnectivityNode
    {
        Guid ConnectivityNodeId { get; }
    }
}
