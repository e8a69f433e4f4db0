<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="ALVATIA" %>
<script runat="server">
    // The example table is made where missing, with its procedures and App_Code/TempContato.cs.
    protected void Page_Load(object sender, EventArgs e)
    {
        Tables.Create("TempContato", new List<Tables.Columns>
        {
            new Tables.Columns("Id", "int", null, false, true, null, true),
            new Tables.Columns("Nome", "varchar", "50", false, false, null, false),
            new Tables.Columns("Email", "varchar", "100"),
        });
        // ASP.NET compiles the generated class from App_Code for the requests after the one that wrote it.
        Rows.Visible = System.Web.Compilation.BuildManager.GetType("ALVATIA.TempContato", false) != null;
        Waiting.Visible = !Rows.Visible;
    }

    protected void Add_Click(object sender, EventArgs e)
    {
        ContatoSource.Insert();
    }

    protected void Clear_Click(object sender, EventArgs e)
    {
        Tables.DeleteTemp();
        RowsGrid.DataBind();
    }
</script>
<!DOCTYPE html>
<html>
<head><title>ALVATIA example</title></head>
<body>
<form runat="server">
    <h1>TempContato</h1>
    <h2>Columns: Campos.Select</h2>
    <asp:ObjectDataSource ID="CamposSource" runat="server" TypeName="ALVATIA.Campos" SelectMethod="Select">
        <SelectParameters><asp:Parameter Name="Tabela" DefaultValue="TempContato" /></SelectParameters>
    </asp:ObjectDataSource>
    <asp:GridView ID="CamposGrid" runat="server" DataSourceID="CamposSource" />
    <asp:Panel ID="Waiting" runat="server">
        <p>ASP.NET compiles App_Code/TempContato.cs for the next request: <a href="Default.aspx">reload</a>.</p>
    </asp:Panel>
    <asp:Panel ID="Rows" runat="server">
        <h2>Rows: ALVATIA.TempContato</h2>
        <asp:ObjectDataSource ID="ContatoSource" runat="server" TypeName="ALVATIA.TempContato" SelectMethod="Select" InsertMethod="Insert">
            <SelectParameters><asp:Parameter Name="Filter" /></SelectParameters>
            <InsertParameters>
                <asp:ControlParameter Name="Nome" ControlID="Nome" />
                <asp:ControlParameter Name="Email" ControlID="Email" ConvertEmptyStringToNull="false" />
            </InsertParameters>
        </asp:ObjectDataSource>
        <asp:GridView ID="RowsGrid" runat="server" DataSourceID="ContatoSource" />
        Nome <asp:TextBox ID="Nome" runat="server" />
        Email <asp:TextBox ID="Email" runat="server" />
        <asp:Button ID="Add" runat="server" Text="Add" OnClick="Add_Click" />
    </asp:Panel>
    <p><asp:Button ID="Clear" runat="server" Text="Empty the Temp tables (Tables.DeleteTemp)" OnClick="Clear_Click" /></p>
</form>
</body>
</html>
