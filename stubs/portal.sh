#!/usr/bin/env bash
# Substituto LOCAL do portal de atualizações do EvvoTro DocMark, para desenvolvimento e testes.
# Monta a pasta que o Atualizador lê (linux/versao.txt, linux/SHA256SUMS e
# linux/ObreTro-linux-<arch>-<versão>.tar.gz com a pasta ObreTro/ no topo), servida depois por
# `python3 -m http.server` em 127.0.0.1.
#
#   bash stubs/portal.sh [PASTA] [VERSAO]       (padrões: /tmp/docmark-portal e 9.9.9)
#
# PORTAL_PUBLICADO=/uma/pasta pula o `dotnet publish` e empacota essa pasta (ex.: uma
# publicação já feita, ou uma pasta qualquer para testar o portal sem compilar o programa).
set -euo pipefail

PASTA=${1:-/tmp/docmark-portal}
VERSAO=${2:-9.9.9}
RAIZ=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)

case "$(uname -m)" in
  x86_64 | amd64) ARCH=x64 ;;
  aarch64 | arm64) ARCH=arm64 ;;
  *) echo "Arquitetura não suportada: $(uname -m)" >&2; exit 1 ;;
esac
[[ $VERSAO =~ ^[0-9]+(\.[0-9]+){1,3}$ ]] || { echo "Versão inválida: $VERSAO (use major.minor.patch)" >&2; exit 1; }

TMP=$(mktemp -d)
trap 'rm -rf "$TMP"' EXIT

if [[ -n ${PORTAL_PUBLICADO:-} ]]; then
  [[ -d $PORTAL_PUBLICADO ]] || { echo "PORTAL_PUBLICADO não é uma pasta: $PORTAL_PUBLICADO" >&2; exit 1; }
  echo "Usando a publicação pronta em $PORTAL_PUBLICADO (sem dotnet publish)."
  cp -a "$PORTAL_PUBLICADO" "$TMP/ObreTro"
else
  dotnet publish "$RAIZ/src/ObreTro.csproj" -c Release -p:Version="$VERSAO" -o "$TMP/ObreTro"
fi

PACOTE="ObreTro-linux-$ARCH-$VERSAO.tar.gz"
mkdir -p "$PASTA/linux"
tar -czf "$PASTA/linux/$PACOTE" -C "$TMP" ObreTro

TAMANHO=$(stat -c %s "$PASTA/linux/$PACOTE")
if (( TAMANHO < 100 * 1024 )); then
  echo "AVISO: $PACOTE tem $TAMANHO bytes; o Atualizador recusa pacotes com menos de 100 KiB." >&2
fi

echo "$VERSAO" > "$PASTA/linux/versao.txt"
(cd "$PASTA/linux" && sha256sum ObreTro-linux-*.tar.gz > SHA256SUMS)

echo
echo "Portal pronto em $PASTA/linux:"
ls -l "$PASTA/linux"
echo
echo "Para servir:"
echo "  python3 -m http.server 8788 --bind 127.0.0.1 --directory $PASTA"
echo "No programa:"
echo "  DOCMARK_PORTAL_URL=http://127.0.0.1:8788"
