/*
 * Builds a throwaway folder of company databases on a local Firebird server and fills company 01
 * with known customers, invoices and payments. CrearEmpresa creates the file and runs schema.sql
 * with renumbered table names, while Cliente, Factura and Pago insert rows through Ejecutar, which
 * opens one connection per statement. A single instance is shared by the whole agent collection
 * and deleted at the end.
 */
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace CobranzaAgent.Tests.Support;

/// <summary>
/// Company databases on the Firebird stand-in (stubs/erpdb/setup.sh starts the server), made from
/// stubs/erpdb/schema.sql under a folder laid out as EmpresaDiscoveryService expects. Company 01
/// gets the rows below; dates are relative to today, so the overdue days are known.
/// </summary>
public sealed class ErpDatabase : IDisposable
{
    /// <summary>
    /// The random suffix keeps runs from sharing a folder.
    /// </summary>
    public string Directorio { get; } = Path.Combine(Path.GetTempPath(), "cobranza-tests-" + Guid.NewGuid().ToString("N")[..8]);

    public ErpDatabase()
    {
        Directory.CreateDirectory(Directorio);
        CrearEmpresa("01");
        Cliente("01", "C001", "Alfa Comercial", "A");
        Cliente("01", "C002", "Beta Servicios", "A");
        Cliente("01", "C003", "Gamma Baja", "B");
        Cliente("01", "C004", "Delta Pagado", "A");
        // Overdue days sit on both sides of 30, 60 and 90.
        Factura("01", "C001", "F0", 100m, diasVencido: 0);
        Factura("01", "C001", "F30", 200m, diasVencido: 30);
        Factura("01", "C001", "F31", 300m, diasVencido: 31);
        Factura("01", "C002", "F60", 400m, diasVencido: 60);
        Factura("01", "C002", "F61", 500m, diasVencido: 61);
        Factura("01", "C002", "F90", 600m, diasVencido: 90);
        Factura("01", "C002", "F91", 700m, diasVencido: 91);
        // After this payment F91 still owes 500; D1 below is left owing 0.01.
        Pago("01", "C002", "F91", 200m);
        Factura("01", "C003", "G1", 1000m, diasVencido: 10);
        Factura("01", "C004", "D1", 250m, diasVencido: 5);
        Pago("01", "C004", "D1", 249.99m);
        Ejecutar("01", "INSERT INTO PARAM_DATOSEMP01 (RFC) VALUES (@Rfc)", ("Rfc", "EMP010101AB1"));
    }

    public string Ruta(string numero) => Path.Combine(Directorio, $"Empresa{numero}", "Datos", $"SAE90EMPRE{numero}.FDB");

    /// <summary>
    /// ServerType=0 connects through the server on localhost rather than the embedded engine.
    /// </summary>
    public static string ConnectionString(string ruta, string password = "masterkey") =>
        $"DataSource=localhost;Database={ruta};User=SYSDBA;Password={password};Charset=UTF8;ServerType=0";

    /// <summary>Creates company NN from schema.sql, its tables taking the NN suffix.</summary>
    public string CrearEmpresa(string numero)
    {
        var datos = Path.GetDirectoryName(Ruta(numero))!;
        Directory.CreateDirectory(datos);
        // The server runs as its own user, which must be able to create the file here.
        File.SetUnixFileMode(datos, (UnixFileMode)0b111_111_111);
        // overwrite: true replaces a file left by an earlier creation of the same number.
        FbConnection.CreateDatabase(ConnectionString(Ruta(numero)), overwrite: true);

        var schema = File.ReadAllText(BuscarArchivo("stubs/erpdb/schema.sql"));
        // Block comments go first so their semicolons cannot split statements; the rename turns
        // CLIE01 into CLIE07 for number 07, and \b leaves longer names alone. Because statements
        // are split on ';', none may contain one inside.
        schema = Regex.Replace(schema, @"/\*.*?\*/", "", RegexOptions.Singleline);
        schema = Regex.Replace(schema, @"\b(CLIE|CUEN_M|CUEN_DET|PARAM_DATOSEMP)01\b", "${1}" + numero);
        foreach (var sentencia in schema.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)))
            Ejecutar(numero, sentencia);
        return Ruta(numero);
    }

    public void Cliente(string numero, string clave, string nombre, string status) =>
        Ejecutar(numero, $"INSERT INTO CLIE{numero} (CLAVE, NOMBRE, RFC, EMAILPRED, TELEFONO, LIMCRED, DIASCRED, STATUS) " +
                         "VALUES (@Clave, @Nombre, @Rfc, @Email, '5550000000', 10000, 30, @Status)",
            ("Clave", clave), ("Nombre", nombre), ("Rfc", "RFC" + clave), ("Email", $"{clave}@a.example; cobro@{clave}.example"), ("Status", status));

    /// <summary>
    /// Example: diasVencido 30 sets the due date 30 days before today and the applied date 60 days
    /// before.
    /// </summary>
    public void Factura(string numero, string cliente, string refer, decimal importe, int diasVencido) =>
        Ejecutar(numero, $"INSERT INTO CUEN_M{numero} (CVE_CLIE, REFER, NO_FACTURA, TIPO_MOV, STATUS, IMPORTE, FECHA_APLI, FECHA_VENC, NUM_MONED) " +
                         "VALUES (@Cliente, @Refer, @Refer, 'C', 'A', @Importe, @Aplicada, @Vence, 1)",
            ("Cliente", cliente), ("Refer", refer), ("Importe", importe),
            ("Aplicada", DateTime.Today.AddDays(-diasVencido - 30)), ("Vence", DateTime.Today.AddDays(-diasVencido)));

    public void Pago(string numero, string cliente, string refer, decimal importe) =>
        Ejecutar(numero, $"INSERT INTO CUEN_DET{numero} (CVE_CLIE, REFER, TIPO_MOV, IMPORTE) VALUES (@Cliente, @Refer, 'A', @Importe)",
            ("Cliente", cliente), ("Refer", refer), ("Importe", importe));

    public void Ejecutar(string numero, string sql, params (string Nombre, object Valor)[] parametros)
    {
        using var connection = new FbConnection(ConnectionString(Ruta(numero)));
        connection.Open();
        using var command = new FbCommand(sql, connection);
        foreach (var (nombre, valor) in parametros)
            command.Parameters.AddWithValue("@" + nombre, valor);
        command.ExecuteNonQuery();
    }

    public static string BuscarArchivo(string relativo)
    {
        // Walks up from the test binaries toward the filesystem root, so the stubs folder is found
        // from any build output depth; throws if no ancestor has it.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var ruta = Path.Combine(dir.FullName, relativo);
            if (File.Exists(ruta)) return ruta;
        }
        throw new FileNotFoundException(relativo);
    }

    public void Dispose()
    {
        // Pooled connections keep the server holding the files, so clearing them lets the folder
        // be deleted; a delete that still fails is ignored.
        FbConnection.ClearAllPools();
        try { Directory.Delete(Directorio, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// ICollectionFixture gives every class in this collection the same ErpDatabase and disposes it
/// after the last one.
/// </summary>
[CollectionDefinition(Name)]
public class AgentCollection : ICollectionFixture<ErpDatabase>
{
    public const string Name = "agent";
}
