using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using GALMEZA.Extensions;
using GALMEZA.Hardware.Configuration.Sensors;
using Serilog;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Class to configure the matrix of the <see cref="Hyperion"/> device.
/// </summary>
[SupportedOSPlatform("Windows")]
public class HyperionConfigurator
{
    /// <summary>
    /// Selects which dimension AddOrRemove and SetRowsOrColumns resize.
    /// </summary>
    private enum Matrix
    {
        Rows,
        Columns
    }

    #region Properties

    private readonly Hyperion _hyperion;

    /// <summary>
    /// Indexed [row, column]. Bit r of a column's row-enable mask maps to element [r, c].
    /// </summary>
    private bool[,] EnabledSensorsArray;

    private bool _matrixHasChanges;

    public uint ActiveSensors => _hyperion.ActiveSensors;
    #endregion

    #region Constructors

    public HyperionConfigurator(Hyperion hyperion)
    {
        if (hyperion == null)
        {
            throw new ArgumentNullException(nameof(hyperion));
        }

        _hyperion = hyperion;

        Initialize();

        _matrixHasChanges = false;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Rebuilds the local matrix from the device's per-column row-enable masks. Example: masks
    /// 0b101 and 0b011 give 3 rows, with [1,0] false and [1,1] true.
    /// </summary>
    private void Initialize()
    {
        uint rowsFromHyperion = GetRowsFromHyperion();

        // LastColumn is a zero-based index, so the column count is one more.
        uint totalColumns = _hyperion.LastColumn + 1;

        EnabledSensorsArray = new bool[rowsFromHyperion, totalColumns];

        for (uint c = 0; c < totalColumns; c++)
        {
            uint columnRowsEnabled = _hyperion.GetRowEnable(c);
            uint bitCompareMask = 1;

            for (uint r = 0; r < rowsFromHyperion; r++)
            {
                EnabledSensorsArray[r, c] = (columnRowsEnabled & bitCompareMask) != 0;
                // Shifts the mask to the next row bit. The row count never exceeds 32, so the mask
                // stays within a uint.
                bitCompareMask *= 2;
            }
        }
    }

    /// <summary>
    /// The row count is the highest bit position set in any column's mask, plus one. If every mask
    /// is 0, this returns 0 and the matrix has no rows.
    /// </summary>
    private uint GetRowsFromHyperion()
    {
        uint totalCalculatedRows = 0;

        uint totalColumns = _hyperion.LastColumn + 1;

        for (uint c = 0; c < totalColumns; c++)
        {
            uint rowsFromValue = GetRowsFromValue(_hyperion.GetRowEnable(c));

            totalCalculatedRows = rowsFromValue > totalCalculatedRows ? rowsFromValue : totalCalculatedRows;
        }

        return totalCalculatedRows;
    }

    /// <summary>
    /// Returns the position of the highest set bit plus one. 0 gives 0, 7 gives 3 and 0x80000000
    /// gives 32. Cleared bits below the top bit still count as rows.
    /// </summary>
    private static uint GetRowsFromValue(uint value)
    {
        uint totalCalculatedRows = 0;

        uint totalBits = 32;

        for (int i = 0; i < totalBits; i++)
        {
            uint copy = value >> i;

            if (copy == 0)
            {
                break;
            }

            totalCalculatedRows++;
        }

        return totalCalculatedRows;
    }

    /// <summary>
    /// Restores the defaul matrix configuration to the <see cref="Hyperion"/> (Gemini Sensor Array configuration)
    /// </summary>
    /// <returns>3x3 <see cref="Size"/> object</returns>
    public Size RestoreDefaults()
    {
        // Clears all 32 column masks first. Otherwise rows enabled beyond column 2 would stay
        // stored on the device.
        for (uint c = 0; c < 32; c++)
        {
            _hyperion.SetRowEnable(c, 0);
        }

        _hyperion.FirstColumn = 0;
        _hyperion.LastColumn = 2;

        uint totalCols = _hyperion.LastColumn + 1;

        for (uint i = 0; i < totalCols; i++)
        {
            // 7 sets bits 0 to 2, which enables rows 0, 1 and 2 in each of the three columns.
            _hyperion.SetRowEnable(i, 7);
        }

        // Reloads the local matrix from the device so it matches the defaults just written.
        Initialize();

        _matrixHasChanges = true;

        // Width is columns and Height is rows, the same layout GetMatrixSize uses.
        return new Size(3, 3);
    }

    /// <summary>
    /// Returns if the matrix has changes from the moment instanced to the moment current time
    /// </summary>
    /// <returns><see langword="true"/> if changes were done to the matrix, <see langword="false"/> otherwise</returns>
    public bool MatrixHasChanges() => _matrixHasChanges;

    /// <summary>
    /// Sets up the columns of the matrix. Columns > 0 and columns <= 32
    /// </summary>
    /// <param name="columns">number of columns</param>
    /// <exception cref="InvalidOperationException"></exception>
    public void SetColumns(uint columns)
    {
        if (columns == 0)
        {
            throw new InvalidOperationException($"Cannot set columns to '0'. Range: 0-{32}");
        }

        if (columns > 32)
        {
            throw new InvalidOperationException($"Cannot set columns to '{columns}'. Maximum columns allowed: {32}");
        }

        Size size = GetMatrixSize();

        int rows = size.Height;
        int prevColumns = size.Width;

        // SetRowsOrColumns returns true only when the matrix grew. When it returns false (same
        // size or shrunk), there are no new cells to fill.
        if (!SetRowsOrColumns(Matrix.Columns, columns))
        {
            return;
        }

        // Only the columns added past the old width are enabled. Existing cells keep their copied
        // state.
        for (int c = prevColumns; c < columns; c++)
        {
            for (uint r = 0; r < rows; r++)
            {
                EnabledSensorsArray[r, c] = true;
            }
        }
    }

    /// <summary>
    /// Sets up the rows of the matrix. Rows > 0 and rows <= 32
    /// </summary>
    /// <param name="rows"></param>
    /// <exception cref="InvalidOperationException"></exception>
    public void SetRows(uint rows)
    {
        if (rows == 0)
        {
            throw new InvalidOperationException($"Cannot set rows to '0'. Range: 0-{32}");
        }

        if (rows > 32)
        {
            throw new InvalidOperationException($"Cannot set rows to '{rows}'. Maximum rows allowed: {32}");
        }

        Size size = GetMatrixSize();

        int prevRows = size.Height;
        int columns = size.Width;

        if (!SetRowsOrColumns(Matrix.Rows, rows))
        {
            return;
        }

        // New rows are enabled in every column. Rows that existed before keep their state.
        for (int c = 0; c < columns; c++)
        {
            for (int r = prevRows; r < rows; r++)
            {
                EnabledSensorsArray[r, c] = true;
            }
        }
    }

    /// <summary>
    /// Add one column to the enabled sensor matrix
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void AddColumn()
    {
        Size size = GetMatrixSize();

        int rows = size.Height;
        int columns = size.Width;

        if (columns == 32)
        {
            throw new InvalidOperationException($"Cannot add more columns. Maximum columns allowed: {32}");
        }

        // After AddOrRemove the array is one column wider, so index `columns` is the new column.
        AddOrRemove(Matrix.Columns, true);

        for (uint r = 0; r < rows; r++)
        {
            // A new column starts with every sensor enabled.
            EnabledSensorsArray[r, columns] = true;
        }
    }

    /// <summary>
    /// Removes one column from the enabled sensor matrix
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void RemoveColumn()
    {
        AddOrRemove(Matrix.Columns, false);
    }

    /// <summary>
    /// Add one row to the enabled sensor matrix
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void AddRow()
    {
        Size size = GetMatrixSize();

        int rows = size.Height;
        int columns = size.Width;

        if (rows == 32)
        {
            throw new InvalidOperationException($"Cannot add more rows. Maximum rows allowed: {32}");
        }

        AddOrRemove(Matrix.Rows, true);

        for (uint c = 0; c < columns; c++)
        {
            // A new row starts with every sensor enabled across all columns.
            EnabledSensorsArray[rows, c] = true;
        }
    }

    /// <summary>
    /// Removes one row from the enbaled sensor matrix
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void RemoveRow()
    {
        AddOrRemove(Matrix.Rows, false);
    }

    /// <summary>
    /// Replaces the array with one a single row or column larger or smaller and copies the
    /// overlapping cells. The last row or column can never be removed.
    /// </summary>
    private void AddOrRemove(Matrix rowOrColumn, bool isAdding)
    {
        Size size = GetMatrixSize();

        int rows = size.Height;
        int columns = size.Width;

        // copy current matrix, then recreate but adding one more row/column and copying the values
        int r = rows, c = columns;

        // Snapshot of the old cells, taken before EnabledSensorsArray is reassigned.
        bool[,] sensorsCopy = EnabledSensorsArray.Clone() as bool[,];

        int matrixSize;

        switch (rowOrColumn)
        {
            case Matrix.Rows:
                if (!isAdding && rows == 1)
                {
                    throw new InvalidOperationException("Only one row left, could not remove row");
                }

                matrixSize = isAdding ? rows + 1 : rows - 1;
                EnabledSensorsArray = new bool[matrixSize, columns];
                // r is the number of rows to copy: all old rows when adding, one fewer when
                // removing. The dropped row is always the last one.
                r = isAdding ? rows : rows - 1;
                break;
            case Matrix.Columns:
                if (!isAdding && columns == 1)
                {
                    throw new InvalidOperationException("Only one column left, could not remove column");
                }

                matrixSize = isAdding ? columns + 1 : columns - 1;
                EnabledSensorsArray = new bool[rows, matrixSize];
                // c is the number of columns to copy, with the same rule as r.
                c = isAdding ? columns : columns - 1;
                break;
            default:
                throw new InvalidOperationException("Value is not a Row nor a Column.");
        }


        _matrixHasChanges = true;

        for (uint cc = 0; cc < c; cc++)
        {
            for (uint rr = 0; rr < r; rr++)
            {
                EnabledSensorsArray[rr, cc] = sensorsCopy[rr, cc];
            }
        }
    }

    /// <summary>
    /// Sets the quantity of rows or columns
    /// </summary>
    /// <param name="rowOrColum">Row or Column</param>
    /// <param name="newValue">new desired quantity</param>
    /// <returns><see langword="true"/> if quantity was set.</returns>
    /// <exception cref="Exception"></exception>
    private bool SetRowsOrColumns(Matrix rowOrColum, uint newValue)
    {
        Size size = GetMatrixSize();

        int rows = size.Height;
        int columns = size.Width;

        int prevValue = rowOrColum switch
        {
            Matrix.Rows => rows,
            Matrix.Columns => columns,
            _ => throw new InvalidOperationException("Value is not a Row nor a Column."),
        };

        if (prevValue == newValue)
        {
            return false;
        }

        bool[,] sensorsCopy = EnabledSensorsArray.Clone() as bool[,];

        EnabledSensorsArray = rowOrColum switch
        {
            Matrix.Rows => new bool[newValue, columns],
            Matrix.Columns => new bool[rows, newValue],
            _ => throw new InvalidOperationException("Value is not a Row nor a Column."),
        };

        bool isIncrementing = prevValue < newValue;

        // first perform cleanup, then copy values
        uint columnsToCopy = (uint)columns, rowsToCopy = (uint)rows;

        switch (rowOrColum)
        {
            case Matrix.Rows:
                rowsToCopy = isIncrementing ? (uint)rows : newValue;
                break;
            case Matrix.Columns:
                columnsToCopy = isIncrementing ? (uint)columns : newValue;
                break;
            default:
                throw new InvalidOperationException("Value is not a Row nor a Column.");
        }

        _matrixHasChanges = true;

        for (uint c = 0; c < columnsToCopy; c++)
        {
            for (uint r = 0; r < rowsToCopy; r++)
            {
                EnabledSensorsArray[r, c] = sensorsCopy[r, c];
            }
        }

        return isIncrementing;
    }

    /// <summary>
    /// Sets a sensor enabled or disabled state
    /// </summary>
    /// <param name="row">sensor row</param>
    /// <param name="col">sensor column</param>
    /// <param name="state"><see langword="true"/>: enable sensor, <see langword="false"/>: disable sensor</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void SetCellState(int row, int col, bool state)
    {
        Size size = GetMatrixSize();

        int rows = size.Height;
        int columns = size.Width;

        if (row >= rows || row < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(row), $"Row is out of range. Row: {row}. Total Rows: {rows}");
        }

        if (col >= columns || col < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(col), $"Column is out of range. Column: {col}. Total Columns: {columns}");
        }

        EnabledSensorsArray[row, col] = state;

        _matrixHasChanges = true;
    }

    /// <summary>
    /// Saves the new matrix configuration into <see cref="Hyperion"/> device
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void SaveMatrixConfiguration()
    {
        // Writes each column as a row-enable mask, using the same bit layout Initialize reads
        // back.
        Size size = GetMatrixSize();

        int rows = size.Height;
        int columns = size.Width;

        if (columns <= 0)
        {
            throw new InvalidOperationException("No columns were set, unable to save matrix configuration");

        }

        if (rows <= 0)
        {
            throw new InvalidOperationException("No rows were set, unable to save matrix configuration");
        }

        _hyperion.FirstColumn = 0;
        // The device range always starts at column 0 and covers exactly the local column count.
        _hyperion.LastColumn = (uint)(columns - 1);

        for (uint c = 0; c < columns; c++)
        {
            uint bits = 0;

            for (int r = 0; r < rows; r++)
            {
                if (EnabledSensorsArray[r, c])
                {
                    // r is at most 31, so the 1 << 31 case casts to 0x80000000.
                    uint bitMask = (uint)(1 << r);
                    bits |= bitMask;
                }
            }

            _hyperion.SetRowEnable(c, bits);
        }

        // Cleared only after every column mask has been written.
        _matrixHasChanges = false;
    }

    /// <summary>
    /// Outputs the matrix sensors in the console
    /// </summary>
    public void PrintMatrix()
    {
        // write matrix to console
        Size size = GetMatrixSize();

        int rows = size.Height;
        int columns = size.Width;

        for (uint r = 0; r < rows; r++)
        {
            for (uint c = 0; c < columns; c++)
            {
                bool actual = EnabledSensorsArray[r, c];
                Console.Write($"{(actual ? 1 : 0)}{(c + 1 == columns ? "" : ", ")}");
            }

            Console.WriteLine();
        }

        Console.WriteLine();
    }

    /// <summary>
    /// Obtains the size of the configured matrix
    /// </summary>
    /// <returns><see cref="Size"/></returns>
    public Size GetMatrixSize() => new(EnabledSensorsArray.GetLength(1), EnabledSensorsArray.GetLength(0));

    /// <summary>
    /// Obtains the matrix containing the sensors states (enabled / disabled)
    /// </summary>
    /// <returns><see langword="bool[,]"/></returns>
    public bool[,] GetSensorMatrix() => EnabledSensorsArray.Clone() as bool[,];

    /// <summary>
    /// Gets the <see cref="ColumnSensor.RowEnableState"/> values in a linear array containing a bit-mask by column
    /// </summary>
    /// <returns>linear <see cref="List{T}"/> of <see langword="boolean"/> values.</returns>
    public List<bool> GetLinearSensorArray()
    {
        var linearArray = new List<bool>();

        Size size = GetMatrixSize();

        int rows = size.Height;
        int columns = size.Width;

        for (int c = 0; c < columns; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                linearArray.Add(EnabledSensorsArray[r, c]);
            }
        }

        return linearArray;
    }

    #endregion
}
