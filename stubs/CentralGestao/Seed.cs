// Stands in for the Central Gestão server: the shape of its seed file (dados-iniciais.json, pt-BR keys in snake_case).
using System.Text.Json;

namespace CentralGestao;

public sealed record Semente(List<Empresa> Empresas, List<Usuario> Usuarios, List<Produto> Produtos, List<Cliente> Clientes)
{
    public static Semente Load(string path) => JsonSerializer.Deserialize<Semente>(File.ReadAllText(path),
        new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
        ?? throw new InvalidDataException("Arquivo de dados iniciais vazio.");
}

public sealed record Empresa(string Id, string Nome, Pix? Pix, Balanca? Balanca, List<Filial> Filiais);
public sealed record Pix(bool Ativo, bool Homologacao, string Chave, string Cidade);
public sealed record Balanca(bool Ativa, string Prefixo, int DigitosCodigo, int DigitosValor, string TipoValor, bool DigitoVerificador);
public sealed record Filial(string Id, string Nome, string Codigo, decimal FundoDeTrocoPadrao, int ViasDoRelatorio,
    bool FechamentoCego, Nfce? Nfce);
public sealed record Nfce(bool EmissaoAutomatica, string Ambiente, int Serie, string CodigoUf, string CscId, string Csc,
    string UrlConsulta, Emitente Emitente);
public sealed record Emitente(string RazaoSocial, string NomeFantasia, string Cnpj, string Ie, string Logradouro,
    string Numero, string Bairro, string Cidade, string Uf);
public sealed record Usuario(string Id, string NomeCompleto, string Email, string Senha, string? SegredoTotp, List<Vinculo> Vinculos);
public sealed record Vinculo(string EmpresaId, string FilialId, string Papel, bool Administrador, List<string> Permissoes);
public sealed record Produto(string Id, string EmpresaId, string Descricao, string? DescricaoCurta, string Secao, string Unidade,
    decimal Preco, decimal? PrecoPromocional, bool Pesavel, bool Fracionado, decimal Estoque, string? CodigoInterno,
    string? CodigoBalanca, List<CodigoBarras> CodigosDeBarras);
public sealed record CodigoBarras(string Codigo, decimal Fator);
public sealed record Cliente(string Id, string EmpresaId, string Nome, string? Documento, string? Celular, string? Telefone, string Situacao);
