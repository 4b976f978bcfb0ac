/* Stand-in for the ERP's company database (company 01): only the four tables and the columns
   that the agent's queries name, in plain Firebird types. Another company number uses the same
   tables with its own two-digit suffix. */
CREATE TABLE CLIE01 (
    CLAVE      CHAR(10) NOT NULL PRIMARY KEY,
    NOMBRE     VARCHAR(120),
    RFC        VARCHAR(15),
    EMAILPRED  VARCHAR(200),
    TELEFONO   VARCHAR(30),
    LIMCRED    NUMERIC(18,2),
    DIASCRED   INTEGER,
    STATUS     CHAR(1)
);

CREATE TABLE CUEN_M01 (
    CVE_CLIE   CHAR(10) NOT NULL,
    REFER      VARCHAR(20) NOT NULL,
    NO_FACTURA VARCHAR(20),
    TIPO_MOV   CHAR(1),
    STATUS     CHAR(1),
    IMPORTE    NUMERIC(18,2),
    FECHA_APLI DATE,
    FECHA_VENC DATE,
    NUM_MONED  INTEGER
);

CREATE TABLE CUEN_DET01 (
    CVE_CLIE   CHAR(10) NOT NULL,
    REFER      VARCHAR(20) NOT NULL,
    TIPO_MOV   CHAR(1),
    IMPORTE    NUMERIC(18,2)
);

CREATE TABLE PARAM_DATOSEMP01 (
    RFC        VARCHAR(15)
);
