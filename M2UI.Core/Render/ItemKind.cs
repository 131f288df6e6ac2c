namespace M2UI.Core.Render;

/// <summary>
/// Tipo de uma entrada da lista de itens ocultos: botão, caixa ou imagem.
/// </summary>
public enum ItemKind { Button, Box, Image }
