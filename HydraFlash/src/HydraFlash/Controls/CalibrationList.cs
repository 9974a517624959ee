using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HydraFlash.Controls
{
    /// <summary>
    /// Shows PositionCount calibration slots stacked in one column. It turns each slot's button and
    /// drop events into position-based events for the host form.
    /// </summary>
    public class CalibrationList : UserControl
    {
        CalibrationInfoView[] views;
        TableLayoutPanel panel;

        /// <summary>
        /// Número de posiciones en la lista.
        /// </summary>
        internal const int PositionCount = 15;

        /// <summary>
        /// Información de la calibración que se ha soltado en alguna posición.
        /// </summary>
        public string DroppedCalibration;

        /// <summary>
        /// Indica si está habilitada la lectura de calibraciones de la consola.
        /// </summary>
        public bool AllowRead
        {
            // The setter always applies the same value to every view, so the first view stands for
            // all of them.
            get
            {
                // Todas están habilitadas o deshabilitadas por igual
                return views[0].AllowRead;
            }
            set
            {
                // Habilitamos o deshabilitamos las lecturas
                for (int i = 0; i < views.Length; i++)
                    views[i].AllowRead = value;
            }
        }

        /// <summary>
        /// Indica si están habilitadas las escrituras de calibraciones en la consola.
        /// </summary>
        public bool AllowBrowse
        {
            // As with AllowRead, the setter keeps every view equal, so reading views[0] is enough.
            get
            {
                // Todas están habilitadas o deshabilitadas por igual
                return views[0].AllowBrowse;
            }
            set
            {
                // Habilitamos o deshabilitamos las escrituras
                for (int i = 0; i < views.Length; i++)
                    views[i].AllowBrowse = value;
            }
        }

        /// <summary>
        /// Evento para solicitar la edición de una posición.
        /// </summary>
        public event CalibrationPositionEventHandler PositionEditClicked;

        /// <summary>
        /// Evento para solicitar el borrado de una posición.
        /// </summary>
        public event CalibrationPositionEventHandler PositionClearClicked;

        /// <summary>
        /// Evento para solicitar la escritura de una posición.
        /// </summary>
        public event CalibrationPositionEventHandler PositionProgramClicked;

        /// <summary>
        /// Evento para solicitar la lectura de una posición.
        /// </summary>
        public event CalibrationPositionEventHandler PositionSaveClicked;

        /// <summary>
        /// Evento para solicitar deshacer la operación en una posición.
        /// </summary>
        public event CalibrationPositionEventHandler PositionUndoClicked;

        /// <summary>
        /// Evento para mostrar la selección de archivo de una posición.
        /// </summary>
        public event CalibrationPositionEventHandler PositionBrowseClicked;

        /// <summary>
        /// Evento para notificar la selección de una calibración soltada en una posición.
        /// </summary>
        public event CalibrationPositionEventHandler PositionCalibrationDropped;

        /// <summary>
        /// Crea una nueva instancia.
        /// </summary>
        public CalibrationList()
        {
            DoubleBuffered = true;          // Elimina el parpadeo

            // The views must exist before InitializeComponent runs, and before any property such
            // as AllowRead reads views[0].
            this.CreatePositions();
            this.InitializeComponent();
        }

        /// <summary>
        /// Crea las posiciones en la lista.
        /// </summary>
        void CreatePositions()
        {
            // Creamos el panel en modo automático
            panel = new TableLayoutPanel()
            {
                Parent = this, Dock = DockStyle.Fill,
                BackColor = Color.White, RowCount = PositionCount + 1,
                ColumnCount = 1, Padding = new Padding(5), AutoSize = false
            };

            // The array index matches each view's Position, from 0 to PositionCount - 1 (0 to 14).
            this.views = new CalibrationInfoView[PositionCount];

            // Creamos todos los controles
            for (int i = 0; i < PositionCount; i++)
            {
                // Creamos un control
                var view = new CalibrationInfoView() { Position = i, Parent = panel };
                // Every view shares these handlers. The slot is identified by the sender's
                // Position, not by which handler runs.
                view.EditClicked += new EventHandler(view_EditClicked);
                view.ClearClicked += new EventHandler(view_ClearClicked);
                view.ProgramClicked += new EventHandler(view_ProgramClicked);
                view.UndoClicked += new EventHandler(view_UndoClicked);
                view.SaveClicked += new EventHandler(view_SaveClicked);
                view.BrowseClicked += new EventHandler(view_BrowseClicked);
                view.CalibrationDropped += new DragEventHandler(view_CalibrationDropped);
                view.Margin = new Padding(0, 3, 0, 0);

                // Lo añadimos al panel de controles
                panel.SetCellPosition(view, new TableLayoutPanelCellPosition(0, i));
                // Each slot gets a fixed 75 px row. The panel has PositionCount + 1 rows, so the
                // last row takes no style and holds no view.
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 75));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

                // With Fill docking and AutoSize off, each view takes exactly the size of its 75
                // px row instead of its own preferred size.
                view.AutoSize = false;
                view.Dock = DockStyle.Fill;

                // The view is stored at the same index as its Position, which GetCalibrations and
                // SetPosition rely on.
                this.views[i] = view;
            }
        }

        /// <summary>
        /// Actualiza la información de una posición en la lista.
        /// </summary>
        /// <param name="position">Posición a actualizar.</param>
        /// <param name="calibrationInfo">Calibración a mostrar en la posición.</param>
        public void SetPosition(int position, CalibrationInfo? calibrationInfo)
        {
            // A null value clears the slot, so callers can pass an empty position straight
            // through.
            if (calibrationInfo != null)
                this.SetPosition(position, calibrationInfo.Value);

            else this.ClearPosition(position);
        }

        /// <summary>
        /// Actualiza la información de una posición en la lista.
        /// </summary>
        /// <param name="position">Posición a actualizar.</param>
        /// <param name="calibrationInfo">Calibración a mostrar en la posición.</param>
        public void SetPosition(int position, CalibrationInfo calibrationInfo)
        {
            // Actualizamos el control
            this.views[position].CalibrationInfo = calibrationInfo;
        }

        /// <summary>
        /// Borra la información de una posición en la lista.
        /// </summary>
        /// <param name="position">Posición a borrar.</param>
        public void ClearPosition(int position)
        {
            // Borramos la información
            this.views[position].CalibrationInfo = null;
        }

        /// <summary>
        /// Obtiene la información de todas las calibraciones en la lista.
        /// </summary>
        /// <returns>La información de las calibraciones.</returns>
        public CalibrationInfo?[] GetCalibrations()
        {
            // The array always has one entry per view, in position order, with null for empty
            // slots. For example, 15 slots with only slot 3 filled give 15 entries, all null
            // except index 3.
            var result = new List<CalibrationInfo?>();

            // Añadimos la información de cada calibración
            for (int i = 0; i < views.Length; i++)
                result.Add(views[i].CalibrationInfo);

            return result.ToArray();
        }

        #region Eventos internos

        /// <summary>
        /// The sender is always one of the views created in CreatePositions, so Position is in the
        /// range 0 to 14.
        /// </summary>
        void view_EditClicked(object sender, EventArgs e)
        {
            // Avisamos de la solicitud de edición
            if (PositionEditClicked != null)
                PositionEditClicked(this, new CalibrationPositionEventArgs((sender as CalibrationInfoView).Position));
        }

        void view_ClearClicked(object sender, EventArgs e)
        {
            // Avisamos de la solicitud de borrado
            if (PositionClearClicked != null)
                PositionClearClicked(this, new CalibrationPositionEventArgs((sender as CalibrationInfoView).Position));
        }

        void view_SaveClicked(object sender, EventArgs e)
        {
            // Avisamos de la solicitud de grabación
            if (PositionSaveClicked != null)
                PositionSaveClicked(this, new CalibrationPositionEventArgs((sender as CalibrationInfoView).Position));
        }

        void view_UndoClicked(object sender, EventArgs e)
        {
            // Avisamos de la solicitud de cancelar
            if (PositionUndoClicked != null)
                PositionUndoClicked(this, new CalibrationPositionEventArgs((sender as CalibrationInfoView).Position));
        }

        private void view_ProgramClicked(object sender, EventArgs e)
        {
            // Avisamos de la solicitud de escritura
            if (PositionProgramClicked != null)
                PositionProgramClicked(this, new CalibrationPositionEventArgs((sender as CalibrationInfoView).Position));
        }

        private void view_BrowseClicked(object sender, EventArgs e)
        {
            // Avisamos de la solicitud de selección de archivo
            if (PositionBrowseClicked != null)
                PositionBrowseClicked(this, new CalibrationPositionEventArgs((sender as CalibrationInfoView).Position));
        }

        /// <summary>
        /// Only the first path of a multi-file drop is forwarded, as Data. The list itself never
        /// stores it.
        /// </summary>
        private void view_CalibrationDropped(object sender, DragEventArgs e)
        {
            // Avisamos de la calibración soltada en la posición
            if (PositionCalibrationDropped != null)
                PositionCalibrationDropped(this, new CalibrationPositionEventArgs((sender as CalibrationInfoView).Position,
                    (e.Data.GetData(DataFormats.FileDrop) as string[])[0]));
        }

        #endregion


        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize the control.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CalibrationList
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "CalibrationList";
            this.Size = new System.Drawing.Size(463, 220);
            this.ResumeLayout(false);

        }

        #endregion
    }
}

namespace HydraFlash.Controls
{
    /// <summary>
    /// Carries the slot index for the position events. Data is filled only for a dropped file.
    /// </summary>
    public class CalibrationPositionEventArgs
    {
        /// <summary>
        /// Permite crear una nueva instancia.
        /// </summary>
        /// <param name="position">Posición a la que hacer referencia</param>
        public CalibrationPositionEventArgs(int position)
        {
            // Data stays null with this constructor. Only drop events pass a file path.
            Position = position;
        }

        /// <summary>
        /// Permite crear una nueva instancia.
        /// </summary>
        /// <param name="position">Posición a la que hacer referencia</param>
        /// <param name="data">Información del evento.</param>
        public CalibrationPositionEventArgs(int position, string data)
        {
            Position = position;
            Data = data;
        }

        /// <summary>
        /// Posición a la que hace referencia el evento.
        /// </summary>
        public int Position { get; private set; }

        /// <summary>
        /// Información del evento.
        /// </summary>
        public string Data { get; private set; }
    }
}
